/*
 * Builds the catalogue of Windows tweaks, grouped by category. Each Tweak gets its registry
 * targets either from a fixed list or from a scan that runs again at every call, plus optional
 * extra actions for changes a value list cannot express. Callers check whether a tweak fits this
 * PC and whether it is already applied, then call Apply with a logging callback. The scanning
 * helpers walk device, network and service keys, so values go mostly where the matching key or
 * value already exists. RestoreAll replays the backup entries by kind, then finishes the power
 * plan, mouse sync and backup archive. Two small result holders for DNS and ping follow.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelneLix {
// ================================================================ TWEAKS

class Tweak {
    /// <summary>
    /// Category holds one of the group label constants below, so it is both the grouping key and
    /// the shown text. Every Id set in All() is distinct. Title and Desc are the user-facing texts.
    /// </summary>
    public string Category, Id, Title, Desc;
    /// <summary>
    /// Recommended defaults to true and feeds Suggested. NeedsReboot is only a flag for the caller;
    /// nothing in this class acts on it.
    /// </summary>
    public bool Recommended = true, NeedsReboot = false;
    /// <summary>
    /// A factory rather than a list, so tweaks backed by a scan rebuild their targets on every
    /// IsApplied and Apply call. Null means the tweak has no registry part.
    /// </summary>
    public Func<List<RegSet>> Regs;
    /// <summary>
    /// Null means the tweak fits every PC. FitWhy holds the text explaining why it does not fit
    /// when Fits returns false.
    /// </summary>
    public Func<bool> Fits;
    public string FitWhy;
    /// <summary>
    /// Extra runs after the registry values and gets the logger. ExtraApplied is its matching
    /// check; null adds no condition to IsApplied.
    /// </summary>
    public Action<Action<string>> Extra;
    public Func<bool> ExtraApplied;

    public bool FitsThisPc { get { return Fits == null || Fits(); } }
    public bool Suggested { get { return Recommended && FitsThisPc; } }
    // An empty value list, or one that cannot be built or read, counts as not applied.
    public bool IsApplied() {
        // A null Regs counts as satisfied, so a tweak with only an Extra is judged by ExtraApplied
        // alone. The "power" tweak, for example, is applied exactly when the active plan equals
        // Power.Plan. Any exception from the factory or a value check reads as not applied.
        try {
            List<RegSet> regs = Regs == null ? null : Regs();
            return (regs == null || (regs.Count > 0 && regs.All(r => r.IsCurrent()))) && (ExtraApplied == null || ExtraApplied());
        } catch { return false; }
    }
    /// <summary>
    /// Regs() is called fresh here and its values are applied in list order before Extra. An
    /// exception from any value stops the loop, skips Extra and reaches the caller.
    /// </summary>
    public void Apply(Action<string> log) {
        if (Regs != null) foreach (var r in Regs()) r.Apply();
        if (Extra != null) Extra(log);
    }
}

static class Tweaks {
    /// <summary>
    /// Shared key paths reused by several tweaks below; MMG is a subkey of MM.
    /// </summary>
    const string GCS = @"HKCU\System\GameConfigStore";
    const string MM  = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    const string MMG = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
    /// <summary>
    /// Portuguese category labels, assigned to Tweak.Category.
    /// </summary>
    const string LAT = "Latência de entrada (input lag)";
    const string MOUSE = "Mouse";
    const string TECL = "Teclado";
    const string NET = "Internet";
    const string FPS = "Desempenho (FPS)";

    /// <summary>
    /// Copies the params array into one list that the closure returns on every call. With no values
    /// it leaves Regs null, so the caller can assign a scanning factory afterwards, as "windowed",
    /// "msi" and "nic" do.
    /// </summary>
    static Tweak T(string cat, string id, string title, string desc, params RegSet[] regs) {
        var t = new Tweak { Category = cat, Id = id, Title = title, Desc = desc };
        if (regs.Length > 0) { var list = regs.ToList(); t.Regs = () => list; }
        return t;
    }

    /// <summary>
    /// Builds a new list on every call, so changing a returned Tweak affects only that list. The
    /// order of the Add calls is the order returned.
    /// </summary>
    public static List<Tweak> All() {
        var l = new List<Tweak>();

        // ---------------------------------------------------- LATÊNCIA
        var r = T(LAT, "timer", "Timer global de alta precisão",
            "Faz o Windows 11 aplicar a todos os programas o timer de 0,5 ms do Modo ao vivo, e não só a quem pediu. Quadros mais regulares e menos atraso em jogos que esperam entre um quadro e outro.",
            RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", 1));
        // r is reused for each entry, so every flag must be set before its Add and before the next
        // T call replaces r.
        r.NeedsReboot = true; l.Add(r);
        l.Add(T(LAT, "prio", "Prioridade para o que está na tela",
            "O processador atende primeiro o jogo ou app em primeiro plano, com fatias de tempo curtas: reage mais rápido a cada clique e tecla.",
            RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38)));
        r = T(LAT, "mmcss", "Agendador multimídia focado em jogos",
            "Reserva menos CPU para tarefas de fundo, tira o limite de rede que o Windows aplica durante áudio e vídeo e dá prioridade alta de CPU e GPU aos jogos.",
            RegSet.D(MM, "SystemResponsiveness", 10), RegSet.D(MM, "NetworkThrottlingIndex", -1),
            RegSet.D(MMG, "GPU Priority", 8), RegSet.D(MMG, "Priority", 6), RegSet.S(MMG, "Scheduling Category", "High"), RegSet.S(MMG, "SFIO Priority", "High"));
        r.NeedsReboot = true; l.Add(r);
        r = T(LAT, "windowed", "Otimização para jogos em janela",
            "Usa o modo de apresentação \"flip\" em jogos DirectX 10/11 em janela ou tela cheia sem bordas: a latência fica igual à da tela cheia exclusiva e o Alt+Tab continua instantâneo (Windows 11).");
        // The value list is computed at call time because it merges into the user's existing
        // DirectX settings string.
        r.Regs = WindowedRegs; r.Fits = () => Hw.Build >= 22000; r.FitWhy = "essa opção só existe no Windows 11.";
        l.Add(r);
        r = T(LAT, "hags", "Agendamento de GPU acelerado por hardware",
            "A própria placa de vídeo organiza a fila de quadros, o que reduz a latência e o uso de CPU. Precisa de GPU compatível (NVIDIA GTX 1000+, AMD RX 5000+, Intel Arc).",
            RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2));
        r.NeedsReboot = true; r.Fits = () => Hw.Build >= 19041; r.FitWhy = "precisa do Windows 10 versão 2004 ou mais novo.";
        l.Add(r);
        r = T(LAT, "dyntick", "Tick do relógio fixo (avançado)",
            "Desliga o \"tick dinâmico\", que deixa o processador dormir entre as interrupções do relógio. Os quadros ficam mais regulares e o atraso de entrada cai um pouco, mas o PC gasta um pouco mais de energia. Altera a configuração de boot.");
        // This tweak has no registry part, so IsApplied rests entirely on DynTickOff reading the
        // boot configuration.
        r.Extra = ApplyDynTick; r.ExtraApplied = DynTickOff; r.Recommended = false; r.NeedsReboot = true;
        r.Fits = () => !Hw.HasBattery && !Hw.BitLockerOn;
        r.FitWhy = "em notebook gasta mais bateria, e com BitLocker ligado mudanças no boot podem pedir a chave de recuperação.";
        l.Add(r);
        r = T(LAT, "msi", "Placa de vídeo em modo MSI (avançado)",
            "Faz a placa de vídeo avisar o processador por mensagens (MSI) em vez da linha de interrupção compartilhada, o que reduz a latência de interrupção. A maioria das placas novas já vem assim. Se a tela ficar preta depois de reiniciar, entre no Modo de Segurança e use Restaurar.");
        // Both not recommended and scan-based. If no adapter qualifies, the list is empty and
        // IsApplied reports false.
        r.Regs = MsiRegs; r.Recommended = false; r.NeedsReboot = true;
        l.Add(r);
        r = T(LAT, "fso", "Desativar otimizações de tela cheia",
            "Força a tela cheia exclusiva de verdade nos jogos que a pedem. Pode diminuir o atraso em jogos antigos, mas deixa o Alt+Tab e as sobreposições mais lentos. Teste e desfaça se piorar.",
            RegSet.D(GCS, "GameDVR_FSEBehaviorMode", 2), RegSet.D(GCS, "GameDVR_HonorUserFSEBehaviorMode", 1),
            RegSet.D(GCS, "GameDVR_FSEBehavior", 2), RegSet.D(GCS, "GameDVR_DXGIHonorFSEWindowsCompatible", 1));
        r.Recommended = false; l.Add(r);

        // ---------------------------------------------------- MOUSE
        r = T(MOUSE, "mouse", "Mouse 1:1, sem aceleração",
            "Desliga \"Aumentar precisão do ponteiro\". O mesmo movimento da mão sempre leva o cursor à mesma distância, o que é essencial para a mira.",
            RegSet.S(@"HKCU\Control Panel\Mouse", "MouseSpeed", "0"), RegSet.S(@"HKCU\Control Panel\Mouse", "MouseThreshold1", "0"), RegSet.S(@"HKCU\Control Panel\Mouse", "MouseThreshold2", "0"));
        // Extra passes the same three zeros through Native.SetMouse, in addition to the registry
        // writes.
        r.Extra = log => Native.SetMouse(0, 0, 0); l.Add(r);
        r = T(MOUSE, "sens", "Velocidade do ponteiro no ponto neutro (6/11)",
            "Na posição 6 de 11, o Windows não multiplica nem pula pixels do sensor. Jogos sem \"raw input\" passam a usar exatamente o DPI do mouse. Se você mudou a velocidade de propósito, ajuste a sensibilidade no jogo depois.",
            RegSet.S(@"HKCU\Control Panel\Mouse", "MouseSensitivity", "10"));
        // The argument 10 mirrors the MouseSensitivity string written just above.
        r.Extra = log => Native.SetPointerSpeed(10); r.Recommended = false; l.Add(r);
        r = T(MOUSE, "usbpower", "Mouse, teclado e headset USB sempre acordados",
            "Desliga a suspensão de energia de cada dispositivo USB. Evita o atraso do primeiro movimento ou clique depois de alguns segundos parado e as desconexões rápidas de headset.");
        r.Regs = UsbPowerRegs; r.NeedsReboot = true; l.Add(r);

        // ---------------------------------------------------- TECLADO
        r = T(TECL, "keyrepeat", "Repetição de teclas imediata",
            "Uma tecla segura começa a repetir mais cedo e repete na velocidade máxima. Deixa mais rápido andar no chat, nos menus e em jogos que leem a repetição do teclado.",
            RegSet.S(@"HKCU\Control Panel\Keyboard", "KeyboardDelay", "0"), RegSet.S(@"HKCU\Control Panel\Keyboard", "KeyboardSpeed", "31"));
        // Repeats the KeyboardDelay and KeyboardSpeed values (0 and 31) through
        // Native.SetKeyboard.
        r.Extra = log => Native.SetKeyboard(0, 31); l.Add(r);
        l.Add(T(TECL, "sticky", "Sem atalhos de acessibilidade no meio do jogo",
            "Apertar Shift cinco vezes ou segurar o Shift direito não abre mais as janelas das Teclas de Aderência e de Filtragem, que tiram você da partida.",
            RegSet.S(@"HKCU\Control Panel\Accessibility\StickyKeys", "Flags", "506"),
            RegSet.S(@"HKCU\Control Panel\Accessibility\ToggleKeys", "Flags", "58"),
            RegSet.S(@"HKCU\Control Panel\Accessibility\Keyboard Response", "Flags", "122")));
        r = T(TECL, "langkey", "Alt+Shift não troca o idioma do teclado",
            "Desliga os atalhos que trocam o layout do teclado. Muitos jogos usam Alt e Shift juntos e a troca acidental bagunça as teclas no meio da partida. Win+Espaço continua funcionando.",
            RegSet.S(@"HKCU\Keyboard Layout\Toggle", "Hotkey", "3"), RegSet.S(@"HKCU\Keyboard Layout\Toggle", "Language Hotkey", "3"), RegSet.S(@"HKCU\Keyboard Layout\Toggle", "Layout Hotkey", "3"));
        r.Recommended = false; r.NeedsReboot = true; l.Add(r);

        // ---------------------------------------------------- REDE
        r = T(NET, "nagle", "Rede sem atraso de pacotes (Nagle)",
            "Envia os pacotes TCP na hora, sem agrupá-los. Ajuda jogos e apps que usam TCP; jogos que usam UDP não mudam.");
        r.Regs = NagleRegs; r.NeedsReboot = true; l.Add(r);
        r = T(NET, "nic", "Placa de rede em modo de baixa latência",
            "Desliga a moderação de interrupções, que segura os pacotes por alguns microssegundos para juntá-los, e os modos de economia (Energy Efficient Ethernet, Green Ethernet). O Windows também deixa de desligar a placa para poupar energia.");
        r.Regs = NicRegs; r.NeedsReboot = true; l.Add(r);
        l.Add(T(NET, "p2p", "Atualizações sem compartilhamento P2P",
            "O Windows deixa de usar a sua internet para enviar atualizações a outros PCs, o que pode causar picos de ping no meio da partida.",
            RegSet.D(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0)));

        // ---------------------------------------------------- FPS E ESTABILIDADE
        var pw = T(FPS, "power", "Plano de energia VelneLix",
            "Cria um plano a partir do Desempenho Máximo: processador sem redução de clock e sem núcleos estacionados, USB e PCI Express sem economia de energia (o mouse e a GPU não precisam \"acordar\"). Em notebooks, esquenta um pouco mais quando ligado na tomada.");
        // There is no registry list here, so applied means the active plan is exactly Power.Plan.
        pw.Extra = Power.Apply; pw.ExtraApplied = () => Power.Active() == Power.Plan; l.Add(pw);
        r = T(FPS, "throttle", "Sem limitação de energia (Power Throttling)",
            "Impede o Windows de desacelerar programas que ele considera estar em segundo plano, como Discord e OBS durante o jogo.",
            RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1));
        r.NeedsReboot = true; l.Add(r);
        r = T(FPS, "sysmain", "SysMain desligado (SSD)",
            "O SysMain (antigo Superfetch) pré-carrega programas na memória e faz leituras de disco em segundo plano. Num SSD ele quase não acelera nada e ainda causa picos de uso de disco e de RAM no meio do jogo.",
            RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Services\SysMain", "Start", 4));
        // An exact match on "SSD", so any other value Hw.SystemDisk reports makes the tweak not
        // fit.
        r.NeedsReboot = true; r.Fits = () => Hw.SystemDisk == "SSD"; r.FitWhy = "o Windows não está num SSD; num HD o SysMain ajuda a abrir os programas mais rápido.";
        l.Add(r);
        r = T(FPS, "services", "Serviços que não ajudam em nada no jogo",
            "Desliga a telemetria do Windows (DiagTrack e dmwappushservice), o gerenciador de mapas offline e o modo de demonstração de loja, e deixa o relatório de erros só sob demanda. Menos processos disputando CPU, disco e rede.");
        r.Regs = ServiceRegs; r.NeedsReboot = true; l.Add(r);
        l.Add(T(FPS, "gamedvr", "Desligar a gravação em segundo plano",
            "O Xbox Game Bar para de gravar o tempo todo os últimos minutos de jogo. Libera GPU e disco, com ganho visível em PCs mais fracos.",
            RegSet.D(GCS, "GameDVR_Enabled", 0), RegSet.D(@"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0), RegSet.D(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0)));
        l.Add(T(FPS, "gamemode", "Modo de Jogo ligado",
            "Quando detecta um jogo, o Windows segura atualizações e manutenção e direciona os recursos para ele.",
            RegSet.D(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1), RegSet.D(@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode", 1)));
        l.Add(T(FPS, "bgapps", "Bloquear apps da Loja em segundo plano",
            "Apps da Microsoft Store (Clima, Notícias, Xbox e outros) param de rodar escondidos.",
            RegSet.D(@"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1), RegSet.D(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle", 0)));
        l.Add(T(FPS, "visual", "Interface mais leve",
            "Desliga as transparências e a animação de minimizar janelas e abre os menus sem espera. O ganho é pequeno, mais perceptível em PCs fracos.",
            RegSet.D(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0),
            RegSet.S(@"HKCU\Control Panel\Desktop\WindowMetrics", "MinAnimate", "0"), RegSet.S(@"HKCU\Control Panel\Desktop", "MenuShowDelay", "0")));
        return l;
    }

    /// <summary>
    /// Each pair is a service name and its target Start value as text, parsed with int.Parse.
    /// WerSvc gets a different value from the other four. A service whose key or Start value is
    /// missing is skipped rather than created. If all five are missing, the list is empty and the
    /// tweak never reads as applied.
    /// </summary>
    static List<RegSet> ServiceRegs() {
        var l = new List<RegSet>();
        var map = new[] {
            new[]{"DiagTrack", "4"}, new[]{"dmwappushservice", "4"}, new[]{"MapsBroker", "4"},
            new[]{"RetailDemo", "4"}, new[]{"WerSvc", "3"}
        };
        foreach (var m in map) {
            var p = @"HKLM\SYSTEM\CurrentControlSet\Services\" + m[0];
            using (var k = Reg.Open(p, false)) {
                if (k == null || k.GetValue("Start") == null) continue;
                l.Add(RegSet.D(p, "Start", int.Parse(m[1])));
            }
        }
        return l;
    }

    /// <summary>
    /// Walks Enum\PCI\&lt;device&gt;\&lt;instance&gt; and keeps instances whose ClassGUID matches
    /// the given GUID, ignoring case. An entry is added only where the
    /// MessageSignaledInterruptProperties key already exists, so the scan never creates that key.
    /// </summary>
    static List<RegSet> MsiRegs() {
        // Marca cada placa de vídeo do sistema para interrupção por mensagem (MSI).
        var l = new List<RegSet>();
        using (RegistryKey root = Reg.Open(@"HKLM\SYSTEM\CurrentControlSet\Enum\PCI", false)) {
            if (root == null) return l;
            foreach (string dev in root.GetSubKeyNames()) {
                RegistryKey devK = null;
                // A device key that throws or returns null while opening is skipped, so one
                // unreadable device does not end the scan.
                try { devK = root.OpenSubKey(dev); } catch { continue; }
                if (devK == null) continue;
                using (devK) {
                    foreach (string inst in devK.GetSubKeyNames()) {
                        string baseP = @"HKLM\SYSTEM\CurrentControlSet\Enum\PCI\" + dev + @"\" + inst;
                        try {
                            using (var k = Reg.Open(baseP, false)) {
                                // Convert.ToString of a missing value gives an empty string, so an
                                // instance without ClassGUID simply fails the comparison.
                                if (k == null || !string.Equals(Convert.ToString(k.GetValue("ClassGUID")),
                                        "{4d36e968-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)) continue;
                            }
                            // The instance key is already closed here; the MSI subkey is opened by
                            // its full path.
                            string msi = baseP + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
                            using (var m = Reg.Open(msi, false)) {
                                if (m != null) l.Add(RegSet.D(msi, "MSISupported", 1));
                            }
                        } catch { }
                    }
                }
            }
        }
        return l;
    }

    /// <summary>
    /// Matches both the English and the Portuguese word for yes in bcdedit output, ignoring case. A
    /// missing line or any other word reads as off.
    /// </summary>
    static bool DynTickOff() {
        string o;
        Sys.Run("bcdedit.exe", "/enum {current}", out o);
        return Regex.IsMatch(o, @"disabledynamictick\s+(Yes|Sim)", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Reads the current setting first so the backup holds the state from before the change.
    /// </summary>
    static void ApplyDynTick(Action<string> log) {
        string o;
        Sys.Run("bcdedit.exe", "/enum {current}", out o);
        var m = Regex.Match(o, @"disabledynamictick\s+(\S+)", RegexOptions.IgnoreCase);
        // No line gives "absent", and a yes word gives "yes"; anything else gives "no". For
        // example, "disabledynamictick   No" saves "no". RestoreAll later turns "absent" into
        // /deletevalue and passes "yes" or "no" back to /set.
        string orig = !m.Success ? "absent" : (Regex.IsMatch(m.Groups[1].Value, "^(Yes|Sim)$", RegexOptions.IgnoreCase) ? "yes" : "no");
        Backup.SaveValue("BCD", "disabledynamictick", orig);   // nunca depois de alterar
        // A non-zero exit code throws with bcdedit's output, which stops Apply after the backup is
        // already saved.
        if (Sys.Run("bcdedit.exe", "/set {current} disabledynamictick yes", out o) != 0) throw new Exception("bcdedit recusou: " + o.Trim());
    }

    /// <summary>
    /// Walks Enum\USB\&lt;vid&gt;\&lt;instance&gt;\Device Parameters. For each of the three names,
    /// a zero is set only if the value currently reads back as an int, so absent values are never
    /// created. A device that has only SelectiveSuspendEnabled yields one entry.
    /// </summary>
    static List<RegSet> UsbPowerRegs() {
        var l = new List<RegSet>();
        using (RegistryKey root = Reg.Open(@"HKLM\SYSTEM\CurrentControlSet\Enum\USB", false)) {
            if (root == null) return l;
            foreach (string vid in root.GetSubKeyNames()) {
                RegistryKey vk = null; try { vk = root.OpenSubKey(vid); } catch { }
                if (vk == null) continue;
                using (vk) foreach (string inst in vk.GetSubKeyNames()) {
                    string baseP = @"HKLM\SYSTEM\CurrentControlSet\Enum\USB\" + vid + @"\" + inst + @"\Device Parameters";
                    RegistryKey dk = null; try { dk = Reg.Open(baseP, false); } catch { }
                    if (dk == null) continue;
                    using (dk) {
                        foreach (string n in new[] { "EnhancedPowerManagementEnabled", "AllowIdleIrpInD3", "SelectiveSuspendEnabled" })
                            if (dk.GetValue(n) is int) l.Add(RegSet.D(baseP, n, 0));
                    }
                }
            }
        }
        return l;
    }
    // Marca cada placa de rede física (PCI ou USB) com as opções de economia de energia.
    static List<RegSet> NicRegs() {
        // Advanced driver options. Only those already present on an adapter as string values get
        // "0"; names a driver does not have are skipped.
        var opts = new[] { "*InterruptModeration", "*EEE", "AdvancedEEE", "EEELinkAdvertisement", "EnableGreenEthernet", "GreenEthernet", "PowerSavingMode", "ULPMode" };
        var l = new List<RegSet>();
        using (var root = Reg.Open(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}", false)) {
            if (root == null) return l;
            foreach (string idx in root.GetSubKeyNames()) {
                // Only four-digit subkey names, such as 0001, are treated as adapter instances;
                // other subkeys under the class key are ignored.
                if (!Regex.IsMatch(idx, @"^\d{4}$")) continue;
                string p = @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\" + idx;
                RegistryKey k = null; try { k = Reg.Open(p, false); } catch { }
                if (k == null) continue;
                using (k) {
                    // A missing DeviceInstanceID becomes an empty string and fails both prefix
                    // tests. Only adapters on a PCI or USB instance id pass.
                    string inst = Convert.ToString(k.GetValue("DeviceInstanceID") ?? "");
                    if (!inst.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) && !inst.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string o in opts)
                        if (k.GetValue(o) is string) l.Add(RegSet.S(p, o, "0"));
                    // Unlike the options above, this value is added for every passing adapter
                    // whether or not it exists yet.
                    l.Add(RegSet.D(p, "PnPCapabilities", 24));   // Windows deixa de desligar o adaptador
                }
            }
        }
        return l;
    }

    /// <summary>
    /// The settings value is a semicolon-separated list of Name=value entries. Only the
    /// SwapEffectUpgradeEnable entry is replaced.
    /// </summary>
    static List<RegSet> WindowedRegs() {
        // Preserva as outras opções de GPU do usuário.
        string cur = "";
        object v; RegistryValueKind vk;
        if (Reg.TryGet(@"HKCU\Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings", out v, out vk)) cur = Convert.ToString(v);
        string val;
        // The anchors demand a whole entry, so "SwapEffectUpgradeEnable=10" does not match. An
        // already-correct string is reused unchanged, which lets IsApplied compare it as current.
        if (Regex.IsMatch(cur, @"(^|;)\s*SwapEffectUpgradeEnable=1\s*(;|$)")) val = cur;
        else {
            // Drops every existing SwapEffectUpgradeEnable entry, even one with leading spaces,
            // then appends the new one. For example, "A=1;SwapEffectUpgradeEnable=0" becomes
            // "A=1;SwapEffectUpgradeEnable=1;".
            var parts = cur.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(s => !s.Trim().StartsWith("SwapEffectUpgradeEnable=")).ToList();
            parts.Add("SwapEffectUpgradeEnable=1");
            val = string.Join(";", parts) + ";";
        }
        return new List<RegSet> { RegSet.S(@"HKCU\Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings", val) };
    }
    /// <summary>
    /// Sets both values only on TCP/IP interface keys that hold a real address. Interfaces without
    /// an address get nothing, and if none qualify the list is empty.
    /// </summary>
    static List<RegSet> NagleRegs() {
        var l = new List<RegSet>();
        using (var root = Reg.Open(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", false)) {
            if (root == null) return l;
            foreach (string guid in root.GetSubKeyNames()) {
                using (var k = root.OpenSubKey(guid)) {
                    if (k == null) continue;
                    string dhcp = k.GetValue("DhcpIPAddress") as string;
                    string[] ip = k.GetValue("IPAddress") as string[];
                    bool active = !string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0"
                                  || (ip != null && ip.Any(x => !string.IsNullOrEmpty(x) && x != "0.0.0.0"));
                    if (!active) continue;
                    l.Add(RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid, "TcpAckFrequency", 1));
                    l.Add(RegSet.D(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid, "TCPNoDelay", 1));
                }
            }
        }
        return l;
    }

    /// <summary>
    /// Entry layout as read here: [1] key path, [2] value name, [3] either "ABSENT" or a
    /// RegistryValueKind name, [4] the encoded data.
    /// </summary>
    public static void RestoreReg(string[] e) {
        string path = e[1], name = e[2];
        // ABSENT means the value did not exist before the change, so it is deleted. The false
        // argument makes DeleteValue ignore a value that is already gone.
        if (e[3] == "ABSENT") {
            using (var k = Reg.OpenExisting(path, true)) if (k != null) k.DeleteValue(name, false);
        } else {
            // Enum.Parse throws on an unknown kind name. RestoreAll catches that and logs it.
            var kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), e[3]);
            object v = Backup.FromStr(Backup.Dec(e[4]), kind);
            using (var k = Reg.Open(path, true)) k.SetValue(name, v, kind);
        }
    }

    /// <summary>
    /// Makes a single pass over the backup entries. BCD entries run bcdedit at once and are counted
    /// whatever its exit code. REG entries are counted only when RestoreReg succeeds; a failure is
    /// logged and the loop goes on. With three REG successes, one REG failure, one BCD entry and
    /// the custom plan present, the result is 5.
    /// </summary>
    public static int RestoreAll(Action<string> log) {
        var entries = Backup.Entries();
        int done = 0; string power = null;
        bool dns = false;
        foreach (var e in entries) {
            // A later POWER entry overwrites an earlier one, so the last one wins.
            if (e[0] == "POWER") power = Backup.Dec(e[4]);
            else if (e[0] == "BCD") {
                string o;
                string cur = Backup.Dec(e[4]);
                // "absent" is the marker ApplyDynTick saves; any other saved word is passed
                // straight to /set.
                if (cur == "absent") Sys.Run("bcdedit.exe", "/deletevalue {current} " + e[1], out o);
                else Sys.Run("bcdedit.exe", "/set {current} " + e[1] + " " + cur, out o);
                log("  boot: " + e[1] + " voltou ao original"); done++;
            } else if (e[0] == "REG") {
                // The flag is set before the restore attempt, so DNS is reapplied even if this
                // value fails to restore.
                if (e[2] == "NameServer") dns = true;
                try { RestoreReg(e); done++; }
                catch (Exception ex) { log("  erro ao restaurar " + e[1] + "\\" + e[2] + ": " + ex.Message); }
            }
        }
        // Runs once after the loop, however many NameServer entries were seen.
        if (dns) Net.ReapplyDnsFromRegistry(log);
        string o2;
        // Runs only while the custom plan exists. Activation happens before /delete, so the custom
        // plan is no longer active when it is removed. Without a saved plan, the fixed GUID is
        // activated only if the custom plan is the current one.
        if (Power.PlanExists()) {
            if (power != null) Sys.Run(Sys.PowerCfg, "/setactive " + power, out o2);
            else if (Power.Active() == Power.Plan) Sys.Run(Sys.PowerCfg, "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e", out o2);
            Sys.Run(Sys.PowerCfg, "/delete " + Power.Plan, out o2);
            log("  plano de energia anterior reativado"); done++;
        }
        // Archived after every entry has been processed, so a failed REG entry is still archived
        // with the rest.
        Backup.Archive();
        // Runs after the registry values are written back, so any registry read made by these
        // calls sees the restored values.
        Native.SyncMouseFromRegistry(); Native.BroadcastSettings();
        log("Restauração concluída: " + done + " itens voltaram ao original.");
        return done;
    }
}

// ============================================================ DNS E PING

class DnsProvider {
    public string Name, P, S;
    /// <summary>
    /// Starts at -1 until some code assigns a measured value.
    /// </summary>
    public double Ms = -1;
    public DnsProvider(string name, string p, string s) { Name = name; P = p; S = s; }
}

class PingResult {
    public int Sent, Received;
    public double Avg, Jitter, Min, Max;
    /// <summary>
    /// Zero Sent returns 0 instead of dividing by zero. With Sent 20 and Received 17, the loss is
    /// 100 × 3 / 20 = 15.
    /// </summary>
    public double LossPct { get { return Sent == 0 ? 0 : 100.0 * (Sent - Received) / Sent; } }
}
}
