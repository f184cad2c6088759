using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using H.NotifyIcon;
using VelneLix.App.ViewModels;

namespace VelneLix.App.Services;

/// <summary>The notification-area icon. Double-click or "Open VelneLix" shows the window; the menu
/// also starts or stops the boost and quits.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly TaskbarIcon _icon;

    public TrayIcon(App app, MainViewModel vm)
    {
        var open = new MenuItem { Header = "Open VelneLix" };
        open.Click += (_, _) => app.ShowMain();
        // The same command and text as the sidebar's boost button.
        var boost = new MenuItem { Command = vm.ToggleBoostCommand };
        boost.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(MainViewModel.BoostButtonText)));
        var quit = new MenuItem { Header = "Quit VelneLix" };
        quit.Click += (_, _) => app.Quit();

        _icon = new TaskbarIcon
        {
            ToolTipText = "VelneLix",
            IconSource = new GeneratedIconSource { Text = "V", Foreground = (Brush)app.FindResource("Accent"), FontWeight = System.Windows.FontWeights.Bold },
            DataContext = vm,
            ContextMenu = new ContextMenu { DataContext = vm, Items = { open, boost, new Separator(), quit } },
        };
        _icon.TrayMouseDoubleClick += (_, _) => app.ShowMain();
        // Built in code rather than in a window's XAML, so the icon has to be created by hand.
        // Efficiency mode stays off: auto-boost keeps working from the tray.
        _icon.ForceCreate(enablesEfficiencyMode: false);
    }

    public void Notify(string title, string text) => _icon.ShowNotification(title, text);

    public void Dispose() => _icon.Dispose();
}
