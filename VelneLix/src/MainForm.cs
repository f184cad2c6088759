/*
 * Builds and runs the main window, where a sidebar switches among four pages: tweak selection,
 * network tests, lightweight app downloads, and tools with an activity log. Long jobs go through
 * RunBg. It disables every control in busyControls and runs the work on a background thread. Back
 * on the UI thread it clears the busy state, re-reads each tweak's status and calls an optional
 * completion. Log is the shared sink: it appends to a file under a lock and marshals the line into
 * the log box and status bar through UI. The live-mode checkboxes drive Timer05 and Live and
 * decide whether closing the window only hides it in the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VelneLix
{
    /// <summary>
    /// Controls that must change later are kept in fields that the page builders fill during
    /// BuildUi, so anything reading them must run after construction; UpdateApplyButton still
    /// guards btnApply because cards are created before that button exists.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Palette shared by every control and dialog: Bg for the window, Side for sidebar and
        /// status bar, CardC and CardHi for cards and their hover or pressed state, Line for
        /// secondary button borders; Accent, Warn and Danger also colour the network figures
        /// through Grade.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(14, 16, 20);
        static readonly Color Side = Color.FromArgb(19, 22, 28);
        static readonly Color CardC = Color.FromArgb(26, 30, 38);
        static readonly Color CardHi = Color.FromArgb(36, 41, 52);
        static readonly Color Line = Color.FromArgb(46, 52, 64);
        static readonly Color Txt = Color.FromArgb(232, 234, 238);
        static readonly Color Muted = Color.FromArgb(150, 157, 170);
        static readonly Color Accent = Color.FromArgb(34, 197, 94);
        static readonly Color AccentHi = Color.FromArgb(74, 222, 128);
        static readonly Color Warn = Color.FromArgb(250, 204, 21);
        static readonly Color Danger = Color.FromArgb(248, 113, 113);

        /// <summary>
        /// S is the display scale, DpiX / 96, set once in the constructor; D turns a size designed
        /// at 96 DPI into device pixels, rounded to the nearest pixel: at 144 DPI S = 1.5, so D(28)
        /// = 42 and D(1060) = 1590.
        /// </summary>
        float S = 1f;
        int D(int px) { return (int)Math.Round(px * S); }

        /// <summary>
        /// Fonts are created once and reused by every control and both dialog builders.
        /// </summary>
        Font fBase, fSemi, fSmall, fTag, fH1, fLogo, fMono;

        /// <summary>
        /// Both arrays are indexed by page number 0 to 3 (tweaks, network, downloads, tools);
        /// ShowPage walks them together, so they must stay the same length and order.
        /// </summary>
        Panel[] pages = new Panel[4];
        Button[] navs = new Button[4];
        /// <summary>
        /// Each tweak maps to the checkbox and status label on its card; TweakCard fills these, and
        /// the selection buttons, UpdateApplyButton, ApplySelected and RefreshStatus look tweaks up
        /// here.
        /// </summary>
        Dictionary<Tweak, CheckBox> checks = new Dictionary<Tweak, CheckBox>();
        Dictionary<Tweak, Label> stats = new Dictionary<Tweak, Label>();
        TextBox netOut, txtHost;
        Label statPing, statJitter, statLoss, lblDnsNow;
        Button bDnsBest;
        /// <summary>
        /// Provider that won the last DNS test when it was not the current DNS; null before any
        /// test or when the current DNS won, and the "use fastest" click returns at once while it
        /// is null.
        /// </summary>
        DnsProvider bestDns;
        /// <summary>
        /// Starts at -1 so no navigation button draws the active stripe until ShowPage runs.
        /// </summary>
        int currentPage = -1;
        List<Tweak> tweaks;
        FlowLayoutPanel flowT, flowD;
        TextBox logBox;
        Label statusBar;
        /// <summary>
        /// When a caller sets ScreenshotPath before the form is shown, OnShownForm renders the page
        /// named by ScreenshotPage to that PNG path and closes instead of starting live mode.
        /// </summary>
        public string ScreenshotPath;
        public string ScreenshotPage;
        Label lblTimer, lblBackup;
        CheckBox chkLive, chkAuto, chkGame, chkMem;
        Label lblLic;
        Button btnLic;
        /// <summary>
        /// Set only while the live handler unchecks a box itself, so the CheckedChanged that the
        /// revert raises returns immediately instead of asking for activation again.
        /// </summary>
        bool revertingLive = false;
        Button btnApply;
        NotifyIcon tray;
        /// <summary>
        /// exiting makes OnFormClosing skip both the busy check and the hide-to-tray path;
        /// balloonShown limits the tray balloon to the first hide of each run.
        /// </summary>
        bool exiting, balloonShown;
        /// <summary>
        /// Log is called from worker threads, so appends to the log file are serialized on this
        /// lock.
        /// </summary>
        readonly object logLock = new object();
        /// <summary>
        /// Everything SetBusy disables while a RunBg job runs: the selection and apply buttons,
        /// every tweak checkbox, the ping, trace and DNS buttons and every tools button.
        /// </summary>
        readonly List<Control> busyControls = new List<Control>();
        /// <summary>
        /// True while a RunBg job runs; it also stops clicks on a card from toggling its checkbox
        /// and blocks a normal close.
        /// </summary>
        bool busy;
        /// <summary>
        /// Checked once at startup; it decides whether download cards get an Install button and
        /// which subtitle the downloads page shows.
        /// </summary>
        bool wingetOk;
        /// <summary>
        /// Ticks every second on the UI thread to refresh the live-mode status text.
        /// </summary>
        System.Windows.Forms.Timer uiTimer;

        public MainForm()
        {
            // The scale must be read before any size is set, because every later size goes through
            // D; AutoScaleMode.None below keeps WinForms from scaling the already scaled sizes a
            // second time.
            using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;
            fBase = new Font("Segoe UI", 9.75f);
            fSemi = new Font("Segoe UI Semibold", 10.5f);
            fSmall = new Font("Segoe UI", 9f);
            fTag = new Font("Segoe UI Semibold", 8.25f);
            fH1 = new Font("Segoe UI Semibold", 17f);
            fLogo = new Font("Segoe UI Semibold", 20f);
            fMono = new Font("Consolas", 9f);

            Text = "VelneLix";
            Font = fBase;
            BackColor = Bg;
            ForeColor = Txt;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(D(1060), D(720));
            MinimumSize = new Size(D(900), D(600));
            StartPosition = FormStartPosition.CenterScreen;
            Icon = AppIcon.Get();

            // Tweaks are loaded before BuildUi because the tweaks page, its cards and the check
            // dictionaries are built from this list.
            tweaks = Tweaks.All();
            wingetOk = Sys.HasWinget();

            // The tray icon is created after BuildUi even though ApplyLive uses it; this works
            // because the live checkboxes get their starting Checked value before their handlers
            // are attached, so nothing reaches ApplyLive during the build.
            BuildUi();

            // The icon stays hidden until ApplyLive makes it visible with at least one live option
            // on; "Sair" sets exiting first, so OnFormClosing really closes instead of hiding
            // again.
            tray = new NotifyIcon();
            tray.Icon = Icon;
            tray.Text = "VelneLix: timer de 0,5 ms ativo";
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Abrir o VelneLix", null, delegate { ShowFromTray(); });
            menu.Items.Add("Sair", null, delegate { exiting = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowFromTray(); };

            // One-second refresh of the timer, memory and game readout in the live card.
            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 1000;
            uiTimer.Tick += delegate { UpdateTimerLabel(); };
            uiTimer.Start();

            // Status reads, live start-up, the license refresh and the screenshot capture wait for
            // Shown, when the window and its layout exist.
            Shown += OnShownForm;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Sets a DWM attribute to 1 on the new handle; any exception is swallowed so the
            // window still opens, and overriding OnHandleCreated reapplies it whenever the handle
            // is recreated.
            try { int v = 1; Native.DwmSetWindowAttribute(Handle, 20, ref v, 4); } catch { }
        }

        // ================================================================
        // Estrutura
        // ================================================================
        void BuildUi()
        {
            // Docking runs from the last added control to the first, so statusBar (added last)
            // takes the full bottom strip, navPanel takes the left side above it, and content
            // fills what remains.
            Panel content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(D(28), D(22), D(28), D(12))
            };
            Panel navPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = D(224),
                BackColor = Side
            };
            // Log puts the latest message here as well, so the bar always shows the last logged
            // line.
            statusBar = new Label
            {
                Dock = DockStyle.Bottom,
                Height = D(30),
                BackColor = Side,
                ForeColor = Muted,
                Font = fSmall,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(D(16), 0, 0, 0),
                Text = "Pronto."
            };
            Controls.Add(content);
            Controls.Add(navPanel);
            Controls.Add(statusBar);

            navPanel.Controls.Add(new Label
            {
                Text = "VelneLix", Font = fLogo, ForeColor = Txt, AutoSize = true,
                Location = new Point(D(20), D(20))
            });
            navPanel.Controls.Add(new Label
            {
                Text = "menos input lag, mais FPS", Font = fSmall, ForeColor = Accent,
                AutoSize = true, Location = new Point(D(24), D(62))
            });

            // Labels are in the same order as the pages array, so button i opens page i.
            string[] names = { "Otimizações", "Rede e ping", "Downloads leves", "Ferramentas" };
            for (int i = 0; i < names.Length; i++)
            {
                // A for variable is shared by every iteration, so idx keeps a per-button copy for
                // the click and paint handlers; without it every button would use the final value,
                // 4, and ShowPage would index past the arrays.
                int idx = i;
                // Buttons stack 48 scaled pixels apart from 116: at S = 1 the third button, i = 2,
                // sits at y = 212.
                Button b = new Button
                {
                    Text = names[i], Tag = i, FlatStyle = FlatStyle.Flat, Font = fBase,
                    ForeColor = Muted, BackColor = Side, TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(D(18), 0, 0, 0),
                    Size = new Size(D(224), D(44)), Location = new Point(0, D(116) + i * D(48)),
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = CardC;
                b.FlatAppearance.MouseDownBackColor = CardHi;
                b.Click += delegate { ShowPage(idx); };
                // Paints a 4-pixel accent stripe on the left edge of the active button, inset 10
                // pixels top and bottom; ShowPage invalidates every button so the stripe follows
                // the current page.
                b.Paint += delegate(object s, PaintEventArgs e)
                {
                    if (currentPage == idx)
                        using (SolidBrush brush = new SolidBrush(Accent))
                            e.Graphics.FillRectangle(brush, 0, D(10), D(4), b.Height - D(20));
                };
                navs[i] = b;
                navPanel.Controls.Add(b);
            }

            // Licença na barra lateral, embaixo.
            Panel licPanel = new Panel { Dock = DockStyle.Bottom, Height = D(92), BackColor = Side };
            // The two-line license text needs AutoSize off and a fixed 190 by 38 box to wrap
            // inside the sidebar width.
            lblLic = new Label
            {
                Font = fSmall, ForeColor = Muted, BackColor = Side, AutoSize = false,
                Location = new Point(D(22), D(4)), Size = new Size(D(190), D(38))
            };
            btnLic = Btn("Ativar licença", true);
            btnLic.Location = new Point(D(22), D(46));
            btnLic.Click += delegate { ShowActivation(); };
            licPanel.Controls.Add(lblLic);
            licPanel.Controls.Add(btnLic);
            navPanel.Controls.Add(licPanel);

            // Added after licPanel, so it is docked first and takes the lowest strip of the
            // sidebar, with the license panel stacked above it.
            lblBackup = new Label
            {
                Dock = DockStyle.Bottom, Height = D(70), ForeColor = Muted, Font = fSmall,
                Padding = new Padding(D(22), 0, D(10), D(14)), TextAlign = ContentAlignment.BottomLeft
            };
            navPanel.Controls.Add(lblBackup);
            // Runs as soon as lblLic and btnLic exist; it is run again after every activation
            // dialog and after the background license refresh.
            UpdateLicenseUi();

            // Page order must match the names array; ShowPage(0) then hides the other three and
            // lays out the tweak list.
            pages[0] = BuildTweaksPage();
            pages[1] = BuildNetworkPage();
            pages[2] = BuildDownloadsPage();
            pages[3] = BuildToolsPage();
            foreach (Panel p in pages) content.Controls.Add(p);
            ShowPage(0);
        }

        /// <summary>
        /// Title plus subtitle docked at the top; the subtitle has AutoSize off so it wraps, which
        /// needs its width to follow the panel on every resize.
        /// </summary>
        Panel Header(string title, string sub)
        {
            Panel p = new Panel { Dock = DockStyle.Top, Height = D(104) };
            p.Controls.Add(new Label
            {
                Text = title, Font = fH1, ForeColor = Txt, AutoSize = true, Location = new Point(0, 0)
            });
            Label lbl = new Label
            {
                Text = sub, Font = fBase, ForeColor = Muted, AutoSize = false,
                Location = new Point(D(2), D(40)), Height = D(60)
            };
            p.Controls.Add(lbl);
            p.Resize += delegate { lbl.Width = p.Width - D(4); };
            return p;
        }

        Panel Spacer(int h)
        {
            return new Panel { Dock = DockStyle.Top, Height = D(h) };
        }

        /// <summary>
        /// Width is measured text plus 34 scaled pixels, height 36; a label of 80 pixels at S = 1
        /// gives a 114 by 36 button. Text set later does not resize it, which is why some callers
        /// fix the width from a longer label.
        /// </summary>
        Button Btn(string text, bool primary)
        {
            Button b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat,
                Font = primary ? fSemi : fBase, Cursor = Cursors.Hand,
                BackColor = primary ? Accent : CardC,
                ForeColor = primary ? Color.FromArgb(6, 24, 12) : Txt,
                UseVisualStyleBackColor = false
            };
            // Primary buttons are filled with the accent colour and have no border; secondary ones
            // sit on the card colour with a 1-pixel Line border.
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = Line;
            b.FlatAppearance.MouseOverBackColor = primary ? AccentHi : CardHi;
            Size ts = TextRenderer.MeasureText(text, b.Font);
            b.Size = new Size(ts.Width + D(34), D(36));
            return b;
        }

        /// <summary>
        /// Vertical, non-wrapping scroll list; every resize re-runs LayoutFlow so cards keep
        /// matching the list width.
        /// </summary>
        FlowLayoutPanel Flow()
        {
            FlowLayoutPanel fl = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Bg
            };
            fl.Resize += delegate { LayoutFlow(fl); };
            Native.DarkScroll(fl);
            return fl;
        }

        /// <summary>
        /// Group heading; only the first heading of a list drops the 10-pixel top margin that
        /// separates groups.
        /// </summary>
        Label CatLabel(string text, bool first)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(), Font = fTag, ForeColor = Accent,
                AutoSize = false, Height = D(26),
                TextAlign = ContentAlignment.BottomLeft,
                Margin = new Padding(0, first ? 0 : D(10), 0, D(6))
            };
        }

        // ================================================================
        // Página 1: otimizações
        // ================================================================
        Panel BuildTweaksPage()
        {
            // flowT is assigned here because RefreshStatus, ShowPage and OnShownForm lay it out
            // later through the field.
            Panel p = new Panel { Dock = DockStyle.Fill };
            flowT = Flow();

            Panel liveCard = new Panel { Dock = DockStyle.Top, Height = D(152), BackColor = CardC };
            Label lt = new Label
            {
                Text = "Modo ao vivo", Font = fSemi, ForeColor = Txt, AutoSize = true,
                Location = new Point(D(16), D(12)), BackColor = CardC
            };
            lblTimer = new Label
            {
                Font = fSmall, ForeColor = Muted, AutoSize = true, BackColor = CardC,
                Location = new Point(D(16) + TextRenderer.MeasureText("Modo ao vivo", fSemi).Width + D(10), D(15))
            };
            // Helper for the live checkboxes; y is in design pixels and goes through D.
            Func<string, bool, int, CheckBox> chk = delegate(string txt, bool on, int y)
            {
                return new CheckBox
                {
                    Text = txt, AutoSize = true, ForeColor = Txt, BackColor = CardC,
                    Location = new Point(D(16), D(y)), Checked = on
                };
            };
            // The three live options start checked only when a license is active and the saved
            // setting is on; autostart comes from settings alone.
            bool lic = License.Active;
            chkLive = chk("Timer do Windows em 0,5 ms (quadros mais regulares)", lic && Settings.LiveTimer, 40);
            chkGame = chk("Modo Jogo automático: com um jogo em tela cheia, navegadores e apps de fundo ficam com prioridade baixa", lic && Settings.LiveGame, 66);
            chkMem  = chk("Limpar a memória em espera quando a RAM livre cair abaixo de 1 GB (como o ISLC)", lic && Settings.LiveMem, 92);
            chkAuto = chk("Iniciar com o Windows, direto na bandeja (o VelneLix fica na bandeja ao fechar a janela)", Settings.AutoStart, 118);
            // Shared by the three live boxes. Checking one without a license opens activation; if
            // that fails the box is unchecked again under revertingLive and nothing is saved.
            // Otherwise SetLive stores and applies all three states at once, and unchecking never
            // needs a license.
            EventHandler liveChange = delegate(object s, EventArgs e)
            {
                if (revertingLive) return;
                CheckBox cb = (CheckBox)s;
                if (cb.Checked && !License.Active)
                {
                    if (!ShowActivation())
                    {
                        revertingLive = true; cb.Checked = false; revertingLive = false;
                        return;
                    }
                }
                SetLive();
            };
            chkLive.CheckedChanged += liveChange;
            chkGame.CheckedChanged += liveChange;
            chkMem.CheckedChanged += liveChange;
            // Writes the setting directly; a failure is logged instead of thrown. ApplyLive can
            // uncheck this box, which runs this handler and stores autostart as off.
            chkAuto.CheckedChanged += delegate
            {
                try { Settings.AutoStart = chkAuto.Checked;
                    Log(chkAuto.Checked ? "Iniciar com o Windows: ligado." : "Iniciar com o Windows: desligado."); }
                catch (Exception ex) { Log("Erro ao mudar a inicialização: " + ex.Message); }
            };
            liveCard.Controls.AddRange(new Control[] { lt, lblTimer, chkLive, chkGame, chkMem, chkAuto });
            // Messages from the Live module go through Log, which marshals them to the UI thread.
            Live.Log = delegate(string m) { Log(m); };

            Panel bar = new Panel { Dock = DockStyle.Top, Height = D(38) };
            Button bSug = Btn("Recomendado", false);
            Button bAll = Btn("Marcar tudo", false);
            Button bNone = Btn("Desmarcar", false);
            bSug.Location = new Point(0, 0);
            bAll.Location = new Point(bSug.Right + D(8), 0);
            bNone.Location = new Point(bAll.Right + D(8), 0);
            // Each assignment raises CheckedChanged on that card, so UpdateApplyButton refreshes
            // the count once per tweak.
            bSug.Click += delegate { foreach (Tweak t in tweaks) checks[t].Checked = t.Suggested; };
            bAll.Click += delegate { foreach (Tweak t in tweaks) checks[t].Checked = true; };
            bNone.Click += delegate { foreach (Tweak t in tweaks) checks[t].Checked = false; };
            // "(00)" only sizes the button for a two-digit count; UpdateApplyButton replaces the
            // text and the width stays as measured here.
            btnApply = Btn("Aplicar selecionadas (00)", true);
            btnApply.Click += delegate { ApplySelected(); };
            bar.Controls.AddRange(new Control[] { bSug, bAll, bNone, btnApply });
            // Keeps the apply button flush with the bar's right edge at any width.
            bar.Resize += delegate { btnApply.Location = new Point(bar.Width - btnApply.Width, 0); };

            busyControls.AddRange(new Control[] { bSug, bAll, bNone, btnApply });

            // A heading is added whenever a tweak's Category differs from the previous one, so
            // tweaks of one category stay under a single heading only if they are adjacent in the
            // list; cat == null marks the first heading.
            flowT.SuspendLayout();
            string cat = null;
            foreach (Tweak t in tweaks)
            {
                if (t.Category != cat)
                {
                    flowT.Controls.Add(CatLabel(t.Category, cat == null));
                    cat = t.Category;
                }
                flowT.Controls.Add(TweakCard(t));
            }
            flowT.ResumeLayout();

            // The Fill list is added first so it is docked last and gets the space the top-docked
            // parts leave; among those, the last added sits highest, giving header, live card,
            // spacer, bar, spacer and then the list.
            p.Controls.Add(flowT);
            p.Controls.Add(Spacer(14));
            p.Controls.Add(bar);
            p.Controls.Add(Spacer(14));
            p.Controls.Add(liveCard);
            p.Controls.Add(Header("Otimizações do Windows",
                "Valem para o sistema inteiro e todos os jogos; tudo vai para um backup e pode ser restaurado. O \"Recomendado\" é escolhido para o seu hardware.\r\n" + Hw.Summary()));
            // Sets the real count now that every card checkbox exists; the earlier CheckedChanged
            // calls returned early while btnApply was still null.
            UpdateApplyButton();
            return p;
        }

        /// <summary>
        /// One card per tweak. The checkbox starts at the tweak's Suggested value, the description
        /// gets a reboot note and, when the tweak does not fit this PC, the reason on a new line.
        /// The CardInfo in Tag lets LayoutFlow find the description and status label.
        /// </summary>
        Control TweakCard(Tweak t)
        {
            Panel card = new Panel { BackColor = CardC, Margin = new Padding(0, 0, 0, D(8)), Cursor = Cursors.Hand };
            CheckBox chk = new CheckBox
            {
                Text = t.Title, Font = fSemi, ForeColor = Txt, BackColor = CardC,
                AutoSize = true, Location = new Point(D(14), D(12)),
                Checked = t.Suggested, Cursor = Cursors.Hand
            };
            Label status = new Label
            {
                AutoSize = true, Font = fTag, ForeColor = Muted, BackColor = CardC, Text = "..."
            };
            Label desc = new Label
            {
                Text = t.Desc + (t.NeedsReboot ? "  Vale depois de reiniciar." : "") +
                    (t.FitsThisPc ? "" : "\r\nNão recomendado neste PC: " + t.FitWhy),
                Font = fSmall, ForeColor = Muted, BackColor = CardC, AutoSize = false,
                Location = new Point(D(34), D(40))
            };
            // Clicking the card or its description toggles the checkbox, except during a job; the
            // checkbox itself is disabled then through busyControls.
            EventHandler click = delegate { if (!busy) chk.Checked = !chk.Checked; };
            card.Click += click;
            desc.Click += click;
            chk.CheckedChanged += delegate { UpdateApplyButton(); };
            card.Controls.Add(chk);
            card.Controls.Add(status);
            card.Controls.Add(desc);

            // No right-side controls are added, so LayoutFlow gives the description the full width
            // left of the card padding.
            CardInfo info = new CardInfo();
            info.Desc = desc;
            info.Status = status;
            card.Tag = info;
            checks[t] = chk;
            stats[t] = status;
            busyControls.Add(chk);
            return card;
        }

        // ================================================================
        // Página 2: rede
        // ================================================================
        Panel BuildNetworkPage()
        {
            // Same docking pattern as the tweaks page: the Fill output panel goes in first, then
            // the top parts from bottom to top.
            Panel p = new Panel { Dock = DockStyle.Fill };

            // Teste de ping até um host (servidor do jogo ou qualquer endereço).
            Panel pingCard = new Panel { Dock = DockStyle.Top, Height = D(182), BackColor = CardC };
            // Ping card: host box, ping and trace buttons, and three result figures placed by
            // Stat.
            pingCard.Controls.Add(new Label
            {
                Text = "Teste de conexão", Font = fSemi, ForeColor = Txt, BackColor = CardC,
                AutoSize = true, Location = new Point(D(16), D(12))
            });
            pingCard.Controls.Add(new Label
            {
                Text = "Digite o IP ou o endereço do servidor do jogo. Sem um servidor, use 1.1.1.1 para medir a sua internet.",
                Font = fSmall, ForeColor = Muted, BackColor = CardC, AutoSize = true,
                Location = new Point(D(16), D(38))
            });
            txtHost = new TextBox
            {
                Text = "1.1.1.1", Font = fBase, BackColor = Bg, ForeColor = Txt,
                BorderStyle = BorderStyle.FixedSingle, Location = new Point(D(16), D(72)), Width = D(260)
            };
            Button bPing = Btn("Testar ping", true);
            Button bTrace = Btn("Ver a rota", false);
            bPing.Location = new Point(txtHost.Right + D(10), D(66));
            bTrace.Location = new Point(bPing.Right + D(8), D(66));
            bPing.Click += delegate { RunPing(); };
            bTrace.Click += delegate { RunTrace(); };
            pingCard.Controls.AddRange(new Control[] { txtHost, bPing, bTrace });
            // Three columns 220 scaled pixels apart; each call returns the big value label that
            // RunPing rewrites.
            statPing = Stat(pingCard, "PING MÉDIO", 0);
            statJitter = Stat(pingCard, "VARIAÇÃO (JITTER)", 1);
            statLoss = Stat(pingCard, "PERDA DE PACOTES", 2);
            busyControls.AddRange(new Control[] { bPing, bTrace });

            // DNS.
            Panel dnsCard = new Panel { Dock = DockStyle.Top, Height = D(118), BackColor = CardC };
            // DNS card: current servers line, test button, switch-to-fastest button and
            // back-to-automatic button.
            dnsCard.Controls.Add(new Label
            {
                Text = "DNS", Font = fSemi, ForeColor = Txt, BackColor = CardC,
                AutoSize = true, Location = new Point(D(16), D(12))
            });
            lblDnsNow = new Label
            {
                Font = fSmall, ForeColor = Muted, BackColor = CardC, AutoSize = true,
                Location = new Point(D(16), D(38))
            };
            Button bDns = Btn("Testar DNS", true);
            bDnsBest = Btn("Usar o mais rápido", false);
            Button bDnsAuto = Btn("Voltar ao automático", false);
            bDns.Location = new Point(D(16), D(66));
            bDnsBest.Location = new Point(bDns.Right + D(8), D(66));
            // The width is taken from a throwaway button with a longer sample label, so the "Usar
            // <name> (o mais rápido)" texts set after a test fit without resizing.
            bDnsBest.Width = Btn("Usar Cloudflare (o mais rápido)", false).Width; // largura fixa
            bDnsAuto.Location = new Point(bDnsBest.Right + D(8), D(66));
            // Disabled until a DNS test finds a provider faster than the current one; it is not in
            // busyControls, so SetBusy leaves its state alone.
            bDnsBest.Enabled = false;
            bDns.Click += delegate { RunDnsTest(); };
            // The background work uses the provider captured when clicked. Switching needs an
            // active license or a successful activation, and UpdateDnsLabel runs as the completion
            // to show the new servers.
            bDnsBest.Click += delegate
            {
                DnsProvider d = bestDns;
                if (d == null) return;
                if (!License.Active && !ShowActivation()) return;
                RunBg(delegate
                {
                    Log("Trocando o DNS para " + d.Name + "...");
                    Net.SetDns(d, Log);
                }, UpdateDnsLabel);
            };
            // Going back to automatic DNS needs no license.
            bDnsAuto.Click += delegate { RunBg(delegate { Log("Voltando ao DNS automático..."); Net.AutoDns(Log); }, UpdateDnsLabel); };
            dnsCard.Controls.AddRange(new Control[] { lblDnsNow, bDns, bDnsBest, bDnsAuto });
            busyControls.AddRange(new Control[] { bDns, bDnsAuto });

            // Saída dos testes de ping, rota e DNS.
            netOut = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = CardC,
                ForeColor = Txt, BorderStyle = BorderStyle.None, Font = fMono
            };
            // Output box for ping, trace and DNS results, written only through NetLog.
            Native.DarkScroll(netOut);
            Panel outPanel = new Panel { Dock = DockStyle.Fill, BackColor = CardC, Padding = new Padding(D(12)) };
            outPanel.Controls.Add(netOut);

            p.Controls.Add(outPanel);
            p.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = D(28), Text = "RESULTADOS",
                Font = fTag, ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft
            });
            p.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = D(62), Font = fSmall, ForeColor = Muted,
                Padding = new Padding(0, D(10), 0, 0),
                Text = "Programas como o ExitLag mandam o tráfego do jogo pelos servidores da empresa, por várias rotas ao mesmo tempo, e ficam com a mais rápida. Isso depende dessa rede de servidores, que nenhum ajuste no PC substitui. Aqui você mede a sua conexão, vê em que ponto da rota o atraso aparece e usa o DNS mais rápido."
            });
            p.Controls.Add(Spacer(10));
            p.Controls.Add(dnsCard);
            p.Controls.Add(Spacer(10));
            p.Controls.Add(pingCard);
            p.Controls.Add(Header("Rede e ping", "Meça ping, variação e perda até o servidor do jogo, veja a rota e escolha o DNS mais rápido."));
            UpdateDnsLabel();
            return p;
        }

        /// <summary>
        /// Adds a small caption and a large value label at x = 16 + col × 220 scaled pixels (col 2
        /// gives 456 at S = 1) and returns the value label, which starts as a dash.
        /// </summary>
        Label Stat(Panel parent, string caption, int col)
        {
            int x = D(16) + col * D(220);
            parent.Controls.Add(new Label
            {
                Text = caption, Font = fTag, ForeColor = Muted, BackColor = CardC,
                AutoSize = true, Location = new Point(x, D(118))
            });
            Label v = new Label
            {
                Text = "–", Font = fH1, ForeColor = Txt, BackColor = CardC,
                AutoSize = true, Location = new Point(x - D(3), D(136))
            };
            parent.Controls.Add(v);
            return v;
        }

        /// <summary>
        /// Callable from worker threads: UI posts the append to the UI thread.
        /// </summary>
        void NetLog(string line)
        {
            UI(delegate { netOut.AppendText(line + "\r\n"); });
        }

        /// <summary>
        /// An empty server list reads as no connection; any exception from Net.CurrentDns just
        /// blanks the label.
        /// </summary>
        void UpdateDnsLabel()
        {
            try
            {
                List<string> d = Net.CurrentDns();
                lblDnsNow.Text = "DNS em uso agora: " + (d.Count == 0 ? "nenhum (sem conexão?)" : string.Join(", ", d.ToArray()));
            }
            catch { lblDnsNow.Text = ""; }
        }

        /// <summary>
        /// Colours a measurement by two thresholds: up to good is accent, up to ok is warning,
        /// above that danger. With the ping thresholds 40 and 90, 30 ms is accent, 65 ms warning
        /// and 120 ms danger.
        /// </summary>
        static Color Grade(double v, double good, double ok)
        {
            return v <= good ? Accent : (v <= ok ? Warn : Danger);
        }

        /// <summary>
        /// An empty host does nothing. res stays null when the host does not resolve, so the
        /// completion returns without touching the three figures.
        /// </summary>
        void RunPing()
        {
            string host = txtHost.Text.Trim();
            if (host.Length == 0) return;
            netOut.Clear();
            PingResult res = null;
            RunBg(delegate
            {
                System.Net.IPAddress ip;
                try { ip = Net.Resolve(host); }
                catch { NetLog("Não encontrei \"" + host + "\". Confira o endereço."); return; }
                // The resolved address is shown in brackets only when the user typed a name rather
                // than that address.
                NetLog("Ping para " + host + (host == ip.ToString() ? "" : " (" + ip + ")") + ", 20 pacotes:");
                // Sends 20 pings; the callback prints each reply time, and a negative time is
                // printed as lost.
                res = Net.PingMany(ip, 20, delegate(int i, long ms)
                {
                    NetLog(string.Format("  {0,2}   {1}", i, ms >= 0 ? ms + " ms" : "perdido"));
                });
                NetLog(string.Format("Mínimo {0:0} ms, máximo {1:0} ms.", res.Min, res.Max));
                Log(string.Format("Ping {0}: média {1:0} ms, jitter {2:0.0} ms, perda {3:0}%.", host, res.Avg, res.Jitter, res.LossPct));
            }, delegate
            {
                if (res == null) return;
                // With no replies, average and jitter have no meaning, so both show a dash in
                // danger colour while loss is still shown.
                bool any = res.Received > 0;
                statPing.Text = any ? res.Avg.ToString("0") + " ms" : "–";
                // Jitter is formatted with the pt-BR culture so its decimal separator is a comma,
                // like the rest of the interface text.
                statJitter.Text = any ? res.Jitter.ToString("0.0", new CultureInfo("pt-BR")) + " ms" : "–";
                statLoss.Text = res.LossPct.ToString("0") + "%";
                statPing.ForeColor = any ? Grade(res.Avg, 40, 90) : Danger;
                statJitter.ForeColor = any ? Grade(res.Jitter, 3, 10) : Danger;
                // Loss uses thresholds 0 and 2: 0% is accent, 1.5% warning, 5% danger.
                statLoss.ForeColor = Grade(res.LossPct, 0, 2);
                // The tip appears on any loss or on jitter above 10 ms.
                if (res.LossPct > 0 || res.Jitter > 10)
                    NetLog("\r\nDica: perda ou variação alta costuma vir do Wi-Fi ou do roteador. Teste com cabo e use \"Ver a rota\" para ver onde o atraso começa.");
            });
        }

        /// <summary>
        /// Resolves the host like RunPing, then hands up to 30 hops to Net.Trace, which writes each
        /// line through NetLog; there is no completion beyond RunBg's status refresh.
        /// </summary>
        void RunTrace()
        {
            string host = txtHost.Text.Trim();
            if (host.Length == 0) return;
            netOut.Clear();
            RunBg(delegate
            {
                System.Net.IPAddress ip;
                try { ip = Net.Resolve(host); }
                catch { NetLog("Não encontrei \"" + host + "\". Confira o endereço."); return; }
                NetLog("Rota até " + host + " (" + ip + "). O salto 1 é o seu roteador; se o tempo salta de repente, o atraso começa ali.");
                NetLog("");
                Net.Trace(ip, 30, NetLog);
                NetLog("\r\nFim da rota.");
            }, null);
        }

        /// <summary>
        /// list stays null until the worker fills it, so the completion does nothing if the work
        /// threw before that.
        /// </summary>
        void RunDnsTest()
        {
            netOut.Clear();
            List<DnsProvider> list = null;
            RunBg(delegate
            {
                list = Net.Providers();
                // Inclui o DNS atual para comparar, se ele não estiver na lista.
                string cur = Net.CurrentDns().FirstOrDefault(d => list.All(p => p.P != d && p.S != d));
                // The first current DNS address that is neither primary nor secondary of any
                // listed provider goes to the front as an "Atual (...)" entry, so it is measured
                // alongside the others.
                if (cur != null) list.Insert(0, new DnsProvider("Atual (" + cur + ")", cur, cur));
                NetLog("Testando " + list.Count + " servidores DNS com 8 sites cada...");
                // Benchmark fills each provider's Ms; a negative value means it did not answer.
                Net.Benchmark(list);
                NetLog("");
                // Non-responders are mapped to double.MaxValue so they print last, after the
                // responders sorted by time.
                foreach (DnsProvider d in list.OrderBy(p => p.Ms < 0 ? double.MaxValue : p.Ms))
                    NetLog(string.Format("  {0,-26} {1,-16} {2}", d.Name, d.P,
                        d.Ms < 0 ? "não respondeu" : d.Ms.ToString("0.0", new CultureInfo("pt-BR")) + " ms"));
            }, delegate
            {
                if (list == null) return;
                // Only responders are ranked, fastest first.
                List<DnsProvider> ok = list.Where(d => d.Ms >= 0).OrderBy(d => d.Ms).ToList();
                if (ok.Count == 0) { NetLog("\r\nNenhum DNS respondeu. Confira a conexão."); return; }
                DnsProvider best = ok[0];
                // If the current DNS is fastest, any earlier winner is cleared and the switch
                // button is disabled and relabelled.
                if (best.Name.StartsWith("Atual")) { bestDns = null; bDnsBest.Enabled = false; bDnsBest.Text = "Usar o mais rápido"; NetLog("\r\nO seu DNS atual já é o mais rápido. Não precisa trocar."); return; }
                // Remembered so the switch button's click knows which provider to apply.
                bestDns = best;
                bDnsBest.Enabled = true;
                bDnsBest.Text = "Usar " + best.Name + " (o mais rápido)";
                NetLog("\r\nO mais rápido foi " + best.Name + ". Clique em \"Usar " + best.Name + "\" para trocar; o DNS anterior vai para o backup.");
            });
        }

        // ================================================================
        // Página 3: downloads
        // ================================================================
        Panel BuildDownloadsPage()
        {
            // Download cards are grouped under category headings the same way as tweak cards, by
            // consecutive Cat values.
            Panel p = new Panel { Dock = DockStyle.Fill };
            flowD = Flow();
            flowD.SuspendLayout();
            string cat = null;
            foreach (AppInfo a in Apps.All())
            {
                if (a.Cat != cat)
                {
                    flowD.Controls.Add(CatLabel(a.Cat, cat == null));
                    cat = a.Cat;
                }
                flowD.Controls.Add(AppCard(a));
            }
            flowD.ResumeLayout();
            p.Controls.Add(flowD);
            p.Controls.Add(Spacer(6));
            p.Controls.Add(Header("Downloads leves",
                wingetOk ? "Alternativas mais leves aos apps que quase todo mundo usa. \"Instalar\" usa o winget, da Microsoft; \"Site\" abre a página oficial."
                         : "Alternativas mais leves aos apps que quase todo mundo usa. O winget não foi encontrado neste PC, então use \"Site\" para baixar."));
            return p;
        }

        /// <summary>
        /// Card for one suggested app: name, an optional "instead of" note, description, and
        /// buttons on the right that LayoutFlow positions.
        /// </summary>
        Control AppCard(AppInfo a)
        {
            Panel card = new Panel { BackColor = CardC, Margin = new Padding(0, 0, 0, D(8)) };
            Label name = new Label
            {
                Text = a.Name, Font = fSemi, ForeColor = Txt, BackColor = CardC,
                AutoSize = true, Location = new Point(D(16), D(12))
            };
            card.Controls.Add(name);
            // The note is placed right after the name, using the name's measured width plus 6
            // scaled pixels.
            if (a.Instead.Length > 0)
            {
                card.Controls.Add(new Label
                {
                    Text = "no lugar de " + a.Instead, Font = fSmall, ForeColor = Accent, BackColor = CardC,
                    AutoSize = true, Location = new Point(D(16) + TextRenderer.MeasureText(a.Name, fSemi).Width + D(6), D(14))
                });
            }
            Label desc = new Label
            {
                Text = a.Desc, Font = fSmall, ForeColor = Muted, BackColor = CardC,
                AutoSize = false, Location = new Point(D(16), D(38))
            };
            card.Controls.Add(desc);

            CardInfo info = new CardInfo();
            info.Desc = desc;

            // Botões ficam à direita; o LayoutFlow os posiciona da direita para a esquerda.
            if (a.Winget.Length > 0 && wingetOk)
            {
                // Install appears only when the app has a winget id and winget was found; it gets
                // the width of a "Tentar de novo" button so the retry label fits later.
                Button install = Btn("Instalar", true);
                Button retry = Btn("Tentar de novo", true);
                install.Width = retry.Width; // largura fixa o bastante para os dois rótulos
                install.Click += delegate { Install(a, install); };
                card.Controls.Add(install);
                info.Right.Add(install);
            }
            // Without an Install button the site button carries the fuller label.
            Button site = Btn(a.Winget.Length > 0 && wingetOk ? "Site" : "Baixar no site", false);
            site.Click += delegate { Sys.OpenUrl(a.Url); };
            card.Controls.Add(site);
            // Right lists install first, so LayoutFlow places install at the far right and the
            // site button to its left.
            info.Right.Add(site);

            card.Tag = info;
            return card;
        }

        // ================================================================
        // Página 4: ferramentas
        // ================================================================
        Panel BuildToolsPage()
        {
            // Tool buttons wrap left to right in a 92-pixel strip above the activity log.
            Panel p = new Panel { Dock = DockStyle.Fill };
            FlowLayoutPanel grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = D(92), WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight
            };
            // Every tool button is secondary style, red text when danger is set, added to
            // busyControls, and calls its action with Log as the logger.
            Action<string, bool, Action<Action<string>>> btn = delegate(string text, bool danger, Action<Action<string>> act)
            {
                Button b = Btn(text, false);
                b.Margin = new Padding(0, 0, D(8), D(8));
                if (danger) b.ForeColor = Danger;
                b.Click += delegate { act(Log); };
                grid.Controls.Add(b);
                busyControls.Add(b);
            };
            // Restore point, temp cleanup and the standby purge run through RunBg; the folder,
            // reboot and restore buttons run on the UI thread and open their own dialogs.
            btn("Criar ponto de restauração", false, delegate(Action<string> l) { RunBg(delegate { Tools.CreateRestorePoint(l); }, null); });
            btn("Limpar arquivos temporários", false, delegate(Action<string> l) { RunBg(delegate { Tools.CleanTemp(l); }, null); });
            btn("Limpar memória em espera", false, delegate(Action<string> l)
            {
                RunBg(delegate
                {
                    long free, standby;
                    // Query fails without administrator rights, going by the message; the purge is
                    // then not attempted.
                    if (!Mem.Query(out free, out standby)) { Log("Não foi possível ler a memória (precisa de administrador)."); return; }
                    // The standby amount read before the purge is reported as freed; values are
                    // divided by 1024 for the GB figures.
                    Log(Mem.PurgeStandby()
                        ? string.Format("Memória em espera limpa: {0:0.0} GB liberados (antes: {1:0.0} GB livres).", standby / 1024.0, free / 1024.0)
                        : "Não foi possível limpar a memória em espera.");
                }, null);
            });
            btn("Abrir pasta de backup e registro", false, delegate
            {
                // Created first so opening the folder does not fail on a fresh install.
                Directory.CreateDirectory(Sys.DataDir);
                Sys.OpenUrl(Sys.DataDir);
            });
            btn("Reiniciar o PC", false, delegate { AskReboot(); });
            btn("Restaurar configurações originais", true, delegate { RestoreAllUi(); });

            // Log box: Log appends every message here, with its time, whatever page is showing.
            logBox = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = CardC, ForeColor = Txt, BorderStyle = BorderStyle.None, Font = fMono, WordWrap = true
            };
            Native.DarkScroll(logBox);
            Panel logPanel = new Panel { Dock = DockStyle.Fill, BackColor = CardC, Padding = new Padding(D(12)) };
            logPanel.Controls.Add(logBox);

            // Same docking order: log fills, the heading and button grid stack above it, the
            // header on top.
            p.Controls.Add(logPanel);
            p.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = D(28), Text = "REGISTRO DE ATIVIDADES",
                Font = fTag, ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft
            });
            p.Controls.Add(grid);
            p.Controls.Add(Header("Ferramentas", "Ponto de restauração, limpeza e o botão que desfaz tudo o que o VelneLix mudou."));
            return p;
        }

        // ================================================================
        // Ajuste dos cards ao redimensionar
        // ================================================================
        void LayoutFlow(FlowLayoutPanel flow)
        {
            // Usable width is the list width minus a scrollbar width and 6 pixels; below 300
            // scaled pixels nothing changes. At S = 1, an 800-pixel list and a 17-pixel scrollbar
            // give w = 777.
            int w = flow.Width - SystemInformation.VerticalScrollBarWidth - D(6);
            if (w < D(300)) return;
            flow.SuspendLayout();
            foreach (Control c in flow.Controls)
            {
                // Category headings have no CardInfo, so they only get the width.
                c.Width = w;
                CardInfo info = c.Tag as CardInfo;
                if (info == null) continue;
                int rightW = 0;
                // Each right-side control reserves its width plus 10 pixels; a 70-pixel site
                // button reserves 80.
                foreach (Control r in info.Right) rightW += r.Width + D(10);
                // Description width is w minus its left offset, 16 pixels padding and the right
                // reserve, at least 120: 777 − 16 − 16 − 80 = 665 in the example above.
                info.Desc.Width = Math.Max(D(120), w - info.Desc.Left - D(16) - rightW);
                // Measures the wrapped height at that width, so the card grows with the number of
                // lines.
                Size txt = TextRenderer.MeasureText(info.Desc.Text, info.Desc.Font, new Size(info.Desc.Width, 10000), TextFormatFlags.WordBreak);
                info.Desc.Height = txt.Height;
                // The card ends 14 pixels below the description and is never shorter than 64.
                c.Height = Math.Max(info.Desc.Bottom + D(14), D(64));
                // Right controls are placed from the right edge inward, 8 pixels apart, each
                // centred vertically in the card.
                int rx = w - D(16);
                for (int i = 0; i < info.Right.Count; i++)
                {
                    Control rc = info.Right[i];
                    rx -= rc.Width;
                    rc.Location = new Point(rx, (c.Height - rc.Height) / 2);
                    rx -= D(8);
                }
                // The status label is pinned to the top-right corner; it is re-placed on every
                // layout because its width changes with its text.
                if (info.Status != null) info.Status.Location = new Point(w - info.Status.Width - D(16), D(15));
            }
            flow.ResumeLayout();
        }

        /// <summary>
        /// Only the chosen page stays visible; the nav buttons are repainted so the stripe and
        /// colours move with it.
        /// </summary>
        void ShowPage(int i)
        {
            currentPage = i;
            for (int k = 0; k < pages.Length; k++)
            {
                pages[k].Visible = k == i;
                navs[k].ForeColor = k == i ? Txt : Muted;
                navs[k].BackColor = k == i ? CardC : Side;
                navs[k].Invalidate();
            }
            // Lists are laid out again when their page appears, so the cards match the list width
            // at that moment.
            if (i == 0 && flowT != null) LayoutFlow(flowT);
            if (i == 2 && flowD != null) LayoutFlow(flowD);
        }

        void UpdateApplyButton()
        {
            if (btnApply == null) return;
            // ContainsKey guards the period while the cards are still being registered.
            int n = tweaks.Count(t => checks.ContainsKey(t) && checks[t].Checked);
            btnApply.Text = "Aplicar selecionadas (" + n + ")";
        }

        /// <summary>
        /// Calls IsApplied for every tweak on the UI thread, then lays the tweak list out again
        /// because the status text and its width have changed.
        /// </summary>
        void RefreshStatus()
        {
            foreach (Tweak t in tweaks)
            {
                bool a = t.IsApplied();
                stats[t].Text = a ? "ATIVO" : "INATIVO";
                stats[t].ForeColor = a ? Accent : Muted;
            }
            LayoutFlow(flowT);
            // The backup count sits above the fixed data folder path in the sidebar.
            lblBackup.Text = "Itens no backup: " + Backup.Count + "\r\nC:\\ProgramData\\VelneLix";
        }

        /// <summary>
        /// True when any of the three live options is on; it decides tray visibility, whether
        /// autostart can be chosen and whether closing only hides the window.
        /// </summary>
        bool AnyLiveChecked { get { return chkLive.Checked || chkGame.Checked || chkMem.Checked; } }

        /// <summary>
        /// Joins only the parts that are available: timer resolution when above zero, memory when
        /// Query succeeds, the game when Live reports one; the label is empty if none apply.
        /// </summary>
        void UpdateTimerLabel()
        {
            CultureInfo br = new CultureInfo("pt-BR");
            List<string> parts = new List<string>();
            double ms = Timer05.CurrentMs();
            if (ms > 0) parts.Add("timer " + ms.ToString("0.000", br) + " ms");
            long free, standby;
            if (Mem.Query(out free, out standby))
                parts.Add("RAM livre " + (free / 1024.0).ToString("0.0", br) + " GB, em espera " + (standby / 1024.0).ToString("0.0", br) + " GB");
            if (Live.CurrentGame != null) parts.Add("jogo: " + Live.CurrentGame);
            lblTimer.Text = string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// Saving the settings may fail without stopping the live state from being applied and
        /// logged.
        /// </summary>
        void SetLive()
        {
            try { Settings.LiveTimer = chkLive.Checked; Settings.LiveGame = chkGame.Checked; Settings.LiveMem = chkMem.Checked; } catch { }
            ApplyLive();
            Log("Modo ao vivo: timer " + (chkLive.Checked ? "ligado" : "desligado")
                + ", Modo Jogo " + (chkGame.Checked ? "ligado" : "desligado")
                + ", limpeza de memória " + (chkMem.Checked ? "ligada" : "desligada") + ".");
        }

        /// <summary>
        /// Pushes all three checkbox states into Timer05 and Live, then shows or hides the tray
        /// icon to match.
        /// </summary>
        void ApplyLive()
        {
            if (chkLive.Checked) Timer05.Enable(); else Timer05.Disable();
            Live.GameOn = chkGame.Checked;
            Live.MemOn = chkMem.Checked;
            Live.Update();
            tray.Visible = AnyLiveChecked;
            // Autostart is only offered while something live is on; when all are off it is also
            // unchecked, which runs its handler and saves autostart as off.
            chkAuto.Enabled = AnyLiveChecked;
            if (!AnyLiveChecked && chkAuto.Checked) chkAuto.Checked = false;
            UpdateTimerLabel();
        }

        void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Normal start: reads every tweak's status, starts live mode from the restored checkboxes,
        /// refreshes the license on a background thread and updates the sidebar when done.
        /// Screenshot mode skips the live and license steps.
        /// </summary>
        void OnShownForm(object sender, EventArgs e)
        {
            RefreshStatus();
            if (ScreenshotPath == null)
            {
                ApplyLive();
                new Thread(delegate()
                {
                    License.RefreshIfNeeded();
                    UI(delegate { UpdateLicenseUi(); });
                }) { IsBackground = true }.Start();
            }
            if (flowT != null) LayoutFlow(flowT);
            if (flowD != null) LayoutFlow(flowD);

            if (ScreenshotPath != null)
            {
                // Unknown or missing page names fall back to the tweaks page.
                ShowPage(ScreenshotPage == "network" ? 1 : ScreenshotPage == "downloads" ? 2 : ScreenshotPage == "tools" ? 3 : 0);
                // The capture waits 700 ms so the chosen page has painted; the timer stops on its
                // first tick so it fires only once.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 700 };
                t.Tick += delegate
                {
                    t.Stop();
                    using (Bitmap bmp = new Bitmap(Width, Height))
                    {
                        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                        // Mono's DrawToBitmap paints the form without its controls: copied from the screen there.
                        if (Type.GetType("Mono.Runtime") != null) using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size);
                        // The PNG is written and then the form closes with exiting set, so neither
                        // the busy check nor the tray path can cancel the close.
                        bmp.Save(ScreenshotPath, ImageFormat.Png);
                    }
                    exiting = true;
                    Close();
                };
                t.Start();
                return;
            }

            // Ends every other process with this process's name; a failure, such as one that has
            // already exited, is ignored.
            int myPid = Process.GetCurrentProcess().Id;
            foreach (Process pr in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                try { if (pr.Id != myPid) pr.Kill(); } catch { }
            }
            // Startup line in the log with how many tweaks are already applied.
            Log("VelneLix aberto. " + tweaks.Count(t => t.IsApplied()) + " de " + tweaks.Count + " otimizações já estão ativas.");
        }

        /// <summary>
        /// Three outcomes: during a job the close is cancelled with a notice; a user close with
        /// live mode on only hides to the tray; any other close hides the icon and stops Live and
        /// the timer before the base handling.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Espere a tarefa atual terminar.", "VelneLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only UserClosing hides; closes such as a Windows shutdown fall through and end the
            // program.
            if (!exiting && AnyLiveChecked && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!balloonShown)
                {
                    tray.ShowBalloonTip(4000, "O VelneLix continua ativo", "O modo ao vivo segue ligado. Clique com o botão direito no ícone da bandeja para abrir ou sair.", ToolTipIcon.Info);
                    balloonShown = true;
                }
                return;
            }
            tray.Visible = false;
            Live.Shutdown();
            Timer05.Disable();
            base.OnFormClosing(e);
        }

        // ================================================================
        // Utilidades
        // ================================================================
        void UI(Action a)
        {
            // Work for a disposed form is dropped. From another thread BeginInvoke queues it
            // without waiting; on the UI thread it runs at once.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        void Log(string msg)
        {
            // The screen line carries only the time; the file line adds the date in front.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            lock (logLock)
            {
                try
                {
                    // File errors are swallowed so logging never breaks the operation being
                    // logged; only the file write is inside the lock.
                    Directory.CreateDirectory(Sys.DataDir);
                    File.AppendAllText(Path.Combine(Sys.DataDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd ") + line + "\r\n", Encoding.UTF8);
                }
                catch { }
            }
            UI(delegate
            {
                logBox.AppendText(line + "\r\n");
                statusBar.Text = msg.Trim();
            });
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread: RunBg calls it before starting the
        /// thread and again from the UI callback.
        /// </summary>
        void SetBusy(bool b)
        {
            busy = b;
            foreach (Control c in busyControls) c.Enabled = !b;
            UseWaitCursor = b;
        }

        /// <summary>
        /// Runs work on a background thread. An exception is logged as "Erro:" and the completion
        /// still runs. Afterwards, on the UI thread, the busy state clears, every tweak's status is
        /// re-read and done, if given, is called.
        /// </summary>
        void RunBg(Action work, Action done)
        {
            SetBusy(true);
            new Thread(delegate()
            {
                try { work(); }
                catch (Exception ex) { Log("Erro: " + ex.Message); }
                UI(delegate
                {
                    SetBusy(false);
                    RefreshStatus();
                    if (done != null) done();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Needs an active or newly activated license and at least one checked tweak; a Cancel on
        /// the restore-point question aborts before any work.
        /// </summary>
        void ApplySelected()
        {
            if (!License.Active && !ShowActivation()) return;
            // The selection is copied now, so checkbox changes made during the run do not affect
            // it.
            List<Tweak> sel = tweaks.Where(t => checks[t].Checked).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, "Marque pelo menos uma otimização.", "VelneLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult dr = MessageBox.Show(this,
                "Criar um ponto de restauração do Windows antes de aplicar? Recomendado, leva até um minuto.\r\n\r\nMesmo sem ele, o VelneLix guarda os valores originais e desfaz tudo em Ferramentas > Restaurar configurações originais.",
                "VelneLix", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (dr == DialogResult.Cancel) return;
            bool point = dr == DialogResult.Yes;
            // ok and fail are written by the worker and read by the completion, which UI queues
            // only after the work has finished.
            int ok = 0, fail = 0;
            RunBg(delegate
            {
                if (point) Tools.CreateRestorePoint(Log);
                foreach (Tweak t in sel)
                {
                    Log("Aplicando: " + t.Title);
                    // A failing tweak is counted and logged, and the rest still run.
                    try { t.Apply(Log); ok++; }
                    catch (Exception ex) { fail++; Log("  erro: " + ex.Message); }
                }
                // Runs once after all selected tweaks, not after each one.
                Native.BroadcastSettings();
                Log(string.Format("Concluído: {0} aplicadas, {1} com erro.", ok, fail));
            }, delegate
            {
                string msg = ok + " otimizações aplicadas." + (fail > 0 ? " " + fail + " falharam (veja o registro em Ferramentas)." : "");
                // The restart prompt comes even when some tweaks failed; the message carries the
                // failure count.
                AskRestart("Otimizações aplicadas", msg + "\r\n\r\nAlgumas só passam a valer depois que o PC reiniciar.");
            });
        }

        void RestoreAllUi()
        {
            // The notice appears only when the backup is empty and Power.PlanExists() is false;
            // otherwise the user is asked to confirm first.
            if (Backup.Count == 0 && !Power.PlanExists())
            {
                MessageBox.Show(this, "Não há nada para restaurar: o backup está vazio.", "VelneLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "Voltar todas as configurações alteradas pelo VelneLix para os valores originais?", "VelneLix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            RunBg(delegate
            {
                Log("Restaurando os valores originais...");
                // Tweaks.RestoreAll does the work and logs through Log; the completion then offers
                // a restart.
                Tweaks.RestoreAll(Log);
            }, delegate { AskRebootAfterRestore(); });
        }

        void AskRebootAfterRestore()
        {
            AskRestart("Configurações restauradas", "Os valores originais voltaram. A restauração termina depois que o PC reiniciar.");
        }

        void AskReboot()
        {
            AskRestart("Reiniciar o PC", "Salve o que estiver aberto antes de reiniciar.");
        }

        /// <summary>
        /// Shows the licensed e-mail in accent colour with the activate button hidden, or the
        /// free-version text with the button visible.
        /// </summary>
        void UpdateLicenseUi()
        {
            if (License.Active)
            {
                lblLic.Text = "Licença ativa\r\n" + License.Email;
                lblLic.ForeColor = Accent;
                btnLic.Visible = false;
            }
            else
            {
                lblLic.Text = "Versão gratuita: teste de rede, downloads e restaurar.";
                lblLic.ForeColor = Muted;
                btnLic.Visible = true;
            }
        }

        /// <summary>
        /// Fixed-size dialog sized in design pixels, centred on the main window, with the same DWM
        /// attribute set when its handle is created.
        /// </summary>
        Form DarkDialog(int w, int h)
        {
            Form dlg = new Form
            {
                Text = "VelneLix", Icon = Icon, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None,
                BackColor = CardC, ForeColor = Txt, Font = fBase, ClientSize = new Size(D(w), D(h))
            };
            dlg.HandleCreated += delegate { try { int v = 1; Native.DwmSetWindowAttribute(dlg.Handle, 20, ref v, 4); } catch { } };
            return dlg;
        }

        // Janela para ativar a licença. Devolve true se ficou ativa.
        bool ShowActivation()
        {
            // Screenshot mode never opens the dialog and reports no license.
            if (ScreenshotPath != null) return false;
            using (Form dlg = DarkDialog(480, 262))
            {
                Label t = new Label
                {
                    Text = "Ativar o VelneLix", Font = fSemi, ForeColor = Txt,
                    AutoSize = true, Location = new Point(D(22), D(18))
                };
                Label lbl = new Label
                {
                    Text = "Digite o e-mail que você usou na compra pela Kiwify. A licença vale para 2 PCs e as otimizações, o Modo ao vivo e a troca de DNS ficam liberados.",
                    ForeColor = Muted, AutoSize = false, Location = new Point(D(22), D(48)), Size = new Size(D(436), D(60))
                };
                // Pre-filled with the stored e-mail, if there is one.
                TextBox box = new TextBox
                {
                    Text = License.Email ?? "", Font = fBase, BackColor = Bg, ForeColor = Txt,
                    BorderStyle = BorderStyle.FixedSingle, Location = new Point(D(22), D(116)), Width = D(436)
                };
                Label msg = new Label
                {
                    ForeColor = Danger, AutoSize = false, Location = new Point(D(22), D(148)),
                    Size = new Size(D(436), D(48)), Font = fSmall
                };
                Button ok = Btn("Ativar", true);
                Button buy = Btn("Comprar o VelneLix", false);
                Button cancel = Btn("Agora não", false);
                // Cancel closes the dialog through DialogResult; Enter triggers Ativar through
                // AcceptButton below.
                cancel.DialogResult = DialogResult.Cancel;
                int by = dlg.ClientSize.Height - D(18) - ok.Height;
                ok.Location = new Point(dlg.ClientSize.Width - D(22) - ok.Width, by);
                cancel.Location = new Point(ok.Left - D(8) - cancel.Width, by);
                buy.Location = new Point(D(22), by);
                buy.Click += delegate { Sys.OpenUrl("https://shop.example/#preco"); };
                ok.Click += delegate
                {
                    // The button stays disabled while a check is running, so it cannot start a
                    // second one.
                    ok.Enabled = false; ok.Text = "Ativando...";
                    msg.ForeColor = Muted; msg.Text = "Conferindo a compra...";
                    string email = box.Text;
                    new Thread(delegate()
                    {
                        // License.Activate returns null on success or a message to show; the call
                        // runs off the UI thread and the result is posted back to the dialog.
                        string err = License.Activate(email);
                        dlg.BeginInvoke((Action)delegate
                        {
                            ok.Enabled = true; ok.Text = "Ativar";
                            if (err == null)
                            {
                                Log("Licença ativada para " + License.Email + ".");
                                // Setting DialogResult ends ShowDialog; on failure the dialog
                                // stays open with the error in red.
                                dlg.DialogResult = DialogResult.OK;
                                dlg.Close();
                            }
                            else
                            {
                                msg.ForeColor = Danger;
                                msg.Text = err;
                            }
                        });
                    }) { IsBackground = true }.Start();
                };
                dlg.Controls.AddRange(new Control[] { t, lbl, box, msg, ok, buy, cancel });
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                dlg.ShowDialog(this);
            }
            // The return value comes from License.Active after the dialog closes, not from how it
            // was closed.
            UpdateLicenseUi();
            return License.Active;
        }

        /// <summary>
        /// Restart prompt; both Enter and Esc choose "later", so only clicking "Reiniciar agora"
        /// restarts, and choosing later is logged.
        /// </summary>
        void AskRestart(string title, string msg)
        {
            using (Form dlg = DarkDialog(460, 200))
            {
                Label t = new Label
                {
                    Text = title, Font = fSemi, ForeColor = Txt, AutoSize = true,
                    Location = new Point(D(22), D(20))
                };
                Label lbl = new Label
                {
                    Text = msg, ForeColor = Muted, AutoSize = false,
                    Location = new Point(D(22), D(52)), Size = new Size(D(416), D(80))
                };
                Button yes = Btn("Reiniciar agora", true);
                Button no = Btn("Reiniciar depois", false);
                yes.DialogResult = DialogResult.Yes;
                no.DialogResult = DialogResult.No;
                int y = dlg.ClientSize.Height - D(20) - no.Height;
                no.Location = new Point(dlg.ClientSize.Width - D(22) - no.Width, y);
                yes.Location = new Point(no.Left - D(10) - yes.Width, no.Top);
                dlg.Controls.AddRange(new Control[] { t, lbl, yes, no });
                dlg.AcceptButton = no;
                dlg.CancelButton = no;
                if (dlg.ShowDialog(this) == DialogResult.Yes) Reboot();
                else Log("Reinício adiado. As mudanças pendentes valem na próxima vez que o PC reiniciar.");
            }
        }

        void Reboot()
        {
            string o;
            // Asks Windows for a restart after 5 seconds with a visible notice; the output is not
            // used.
            Sys.Run("shutdown.exe", "/r /t 5 /c \"VelneLix: reiniciando para aplicar as otimizações\"", out o);
        }

        /// <summary>
        /// Installs one app through winget on a background thread; its button is disabled while the
        /// install runs.
        /// </summary>
        void Install(AppInfo a, Button b)
        {
            b.Enabled = false;
            b.Text = "Instalando...";
            Log("Instalando " + a.Name + " pelo winget...");
            new Thread(delegate()
            {
                // rc stays -1 when Sys.Run throws, and output then holds the exception message, so
                // both feed the same success test.
                int rc = -1;
                string output;
                // Quotes are removed from the id so it stays a single quoted argument; the flags
                // make winget run silently with no prompts.
                try { rc = Sys.Run("winget", "install --id \"" + a.Winget.Replace("\"", "") + "\" -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", out output, Encoding.UTF8); }
                catch (Exception ex) { output = ex.Message; }
                string low = output.ToLowerInvariant();
                // Success is exit code 0 or output saying, in Portuguese or English, that the app
                // is already installed or has no newer version.
                bool ok = rc == 0
                    || low.Contains("já instalado") || low.Contains("already installed")
                    || low.Contains("nenhuma atualização") || low.Contains("no available upgrade") || low.Contains("no newer package");
                string tail = LastLines(output, 3);
                UI(delegate
                {
                    // On success the button stays disabled, restyled as "Instalado"; on failure it
                    // is enabled again as "Tentar de novo" and the code and last output lines are
                    // logged.
                    b.Enabled = !ok;
                    b.Text = ok ? "Instalado" : "Tentar de novo";
                    if (ok) { b.BackColor = CardHi; b.ForeColor = Accent; }
                    Log(ok ? "  " + a.Name + " instalado." : "  " + a.Name + " falhou (código " + rc + "): " + tail);
                });
            }) { IsBackground = true }.Start();
        }

        static string LastLines(string s, int n)
        {
            // Splits on CR and LF and drops empty pieces, so CRLF pairs do not leave blank lines.
            string[] parts = s.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Fica só com as linhas que têm texto de verdade, sem a barrinha de giro nem a de progresso.
            List<string> good = parts.Select(x => x.Trim()).Where(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"\p{L}{3}")).ToList();
            // Returns the last n surviving lines joined by " | ", or all of them when there are
            // fewer. For lines "-", "50%", "Downloading pkg", "Installer hash mismatch" and "OK"
            // with n = 3, only the two long lines have three letters in a row, so the result is
            // "Downloading pkg | Installer hash mismatch".
            return string.Join(" | ", good.Skip(Math.Max(0, good.Count - n)).ToArray());
        }
    }
}
