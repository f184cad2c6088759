/*
 * Holds the application catalogue, the executable's icon, the tray-only startup mode and a holder
 * for card controls. Apps.All builds a new list of AppInfo entries through A on each call. AppIcon
 * keeps one Icon for the whole process, and TrayOnly shows it on its notification icon. TrayOnly
 * applies the saved live options before the icon appears; its menu either starts another copy of
 * the executable or stops the live features and ends the message loop.
 */
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Management;

namespace VelneLix
{
    // Catálogo dos aplicativos — editar aqui é suficiente para adicionar ou trocar itens
    class AppInfo
    {
        /// <summary>
        /// Instead and Winget may be empty, as several entries show; Winget holds a package id when
        /// there is one.
        /// </summary>
        public string Cat, Name, Instead, Desc, Winget, Url;
    }

    static class Apps
    {
        /// <summary>
        /// Positional helper that keeps each catalogue entry to one call; the argument order must
        /// match the field order.
        /// </summary>
        static AppInfo A(string cat, string name, string instead, string desc, string winget, string url)
        {
            return new AppInfo { Cat = cat, Name = name, Instead = instead, Desc = desc, Winget = winget, Url = url };
        }

        public static List<AppInfo> All()
        {
            // A new list is built on each call, so callers may sort or filter it without affecting
            // later calls.
            return new List<AppInfo>
            {
                A("Comunicação e navegação","Ripcord","Discord","Cliente de Discord e Slack feito em C++: abre na hora e usa uma fração da memória do app oficial. Tem chat de voz, mas não tem vídeo nem compartilhamento de tela. Atenção: clientes não oficiais violam os termos do Discord e podem levar ao banimento da conta. É shareware (dá para testar de graça).","","https://cancel.fm/ripcord/"),
                A("Comunicação e navegação","Brave","Google Chrome","Navegador feito sobre o Chrome, com bloqueador de anúncios e rastreadores embutido. Aceita as mesmas extensões e gasta menos memória e CPU, porque não carrega anúncios.","Brave.Brave","https://brave.com/pt-br/download/"),
                A("Arquivos e mídia","SumatraPDF","Adobe Acrobat Reader","Lê PDF, ePub e quadrinhos e ocupa poucos MB. Abre instantaneamente e não fica rodando em segundo plano.","SumatraPDF.SumatraPDF","https://www.sumatrapdfreader.org/download-free-pdf-viewer"),
                A("Arquivos e mídia","NanaZip","WinRAR","Versão moderna do 7-Zip, integrada ao menu do Windows 11. Abre RAR, ZIP, 7z e dezenas de outros formatos, sem janela pedindo licença.","M2Team.NanaZip","https://github.com/M2Team/NanaZip"),
                A("Arquivos e mídia","MPC-HC","VLC / Filmes e TV","Player de vídeo leve que decodifica pela placa de vídeo. Toca praticamente qualquer formato.","clsid2.mpc-hc","https://github.com/clsid2/mpc-hc/releases"),
                A("Arquivos e mídia","ImageGlass","Fotos do Windows","Visualizador de imagens que abre na hora, ao contrário do app Fotos.","DuongDieuPhap.ImageGlass","https://imageglass.org/"),
                A("Arquivos e mídia","qBittorrent","uTorrent","Cliente de torrent de código aberto, sem anúncios e sem programas extras na instalação.","qBittorrent.qBittorrent","https://www.qbittorrent.org/download"),
                A("Utilitários do dia a dia","Everything","Pesquisa do Windows","Encontra qualquer arquivo do PC enquanto você digita e usa pouquíssima memória.","voidtools.Everything","https://www.voidtools.com/"),
                A("Utilitários do dia a dia","Notepad++","Bloco de Notas","Editor de texto e código rápido, com abas e destaque de sintaxe.","Notepad++.Notepad++","https://notepad-plus-plus.org/downloads/"),
                A("Utilitários do dia a dia","Greenshot","Ferramenta de Captura","Captura de tela com a tecla Print Screen, edição rápida e salvamento automático.","Greenshot.Greenshot","https://getgreenshot.org/"),
                A("Utilitários do dia a dia","EarTrumpet","Mixer de volume do Windows","Volume de cada app direto na bandeja do relógio, sem abrir as Configurações.","File-New-Project.EarTrumpet","https://eartrumpet.app/"),
                A("Utilitários do dia a dia","Bulk Crap Uninstaller","Desinstalador do Windows","Desinstala vários programas de uma vez e apaga as sobras que os desinstaladores deixam.","Klocman.BulkCrapUninstaller","https://www.bcuninstaller.com/"),
                A("Para quem joga","NVCleanstall","Instalador da NVIDIA","Instala o driver da NVIDIA só com o essencial, sem telemetria e sem os componentes extras do pacote oficial.","TechPowerUp.NVCleanstall","https://www.techpowerup.com/nvcleanstall/"),
                A("Para quem joga","Display Driver Uninstaller","","Remove por completo o driver de vídeo antes de reinstalar. Resolve travamentos e quedas de FPS deixadas por drivers antigos. Use no Modo de Segurança.","Wagnardsoft.DisplayDriverUninstaller","https://www.wagnardsoft.com/"),
                A("Para quem joga","LatencyMon","","Mede a latência dos drivers (DPC/ISR) e aponta qual deles causa engasgos, estalos no áudio e input lag.","Resplendence.LatencyMon","https://www.resplendence.com/latencymon"),
                A("Para quem joga","MSI Afterburner + RTSS","","Mostra FPS e temperaturas na tela e limita o FPS. Limitar um pouco abaixo do máximo que a GPU entrega reduz o input lag quando a placa está no limite.","Guru3D.Afterburner","https://www.msi.com/Landing/afterburner/graphics-cards"),
                A("Para quem joga","OBS Studio","Xbox Game Bar (gravação)","Grava e transmite usando o codificador da placa de vídeo (NVENC/AMF), com impacto bem menor no FPS.","OBSProject.OBSStudio","https://obsproject.com/pt-br/download")
            };
        }
    }

    // Ícone do executável, usado no tray e fixado na janela
    static class AppIcon
    {
        /// <summary>
        /// Null until the first Get, then reused for the rest of the process.
        /// </summary>
        private static Icon cache;
        public static Icon Get()
        {
            if (cache == null)
            {
                try { cache = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { }
                // Falls back to the generic application icon when extraction throws or returns
                // null, so Get never returns null.
                if (cache == null) cache = SystemIcons.Application;
            }
            return cache;
        }
    }

    // Quando aberto com o Windows, não mostra a janela-resumo: fica só na bandeja.
    // Clicar duas vezes no ícone ou usar o menu reabre o .exe (virando uma instância normal).
    class TrayOnly : ApplicationContext
    {
        /// <summary>
        /// Kept in a field so Quit can hide it before exiting; otherwise the icon stays in the tray
        /// until the mouse passes over it.
        /// </summary>
        NotifyIcon ni;

        public TrayOnly()
        {
            // The saved options are applied to the timer and to both Live flags before Live.Update
            // runs.
            if (Settings.LiveTimer) Timer05.Enable();
            Live.GameOn = Settings.LiveGame;
            Live.MemOn = Settings.LiveMem;
            Live.Update();

            ni = new NotifyIcon();
            ni.Icon = AppIcon.Get();
            // NotifyIcon text is limited to 63 characters on .NET Framework; this text stays
            // within that limit.
            ni.Text = "VelneLix: modo ao vivo ativo";

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir o VelneLix", null, (s, e) => Open());
            menu.Items.Add("Sair", null, (s, e) => Quit());
            ni.ContextMenuStrip = menu;
            ni.DoubleClick += (s, e) => Open();
            // Made visible last, after the icon, text and menu are in place.
            ni.Visible = true;
        }

        void Open()
        {
            try
            {
                // Starts a new process instead of showing a window here; this tray instance keeps
                // running alongside it, and a failure to start is ignored.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true });
            }
            catch { }
        }

        void Quit()
        {
            // Hides the icon, stops the live features and the timer, then calls ExitThread, which
            // ends the message loop running this context.
            ni.Visible = false;
            Live.Shutdown();
            Timer05.Disable();
            ExitThread();
        }
    }

    // Componentes guardados dentro de cada card
    class CardInfo
    {
        public Label Status, Desc;
        /// <summary>
        /// Initialized here so callers can Add controls without a null check.
        /// </summary>
        public List<Control> Right = new List<Control>();   // botões e opções à direita
    }
}
