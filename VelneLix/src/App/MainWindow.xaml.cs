/*
 * Custom-chrome main window. It styles the native frame once the window handle exists and keeps
 * the view model's WindowVisible in step with visibility and minimized state. It spins a busy
 * indicator while the overlay shows. The close button either hides the window to the tray or
 * quits, depending on settings.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VelneLix.App.ViewModels;
using Rect = System.Windows.Rect;

namespace VelneLix.App;

public partial class MainWindow : Window {
    /// <summary>
    /// Set the first time the hide-to-tray notice is shown, so the notice appears only once per
    /// window.
    /// </summary>
    bool _toldAboutTray;

    public MainWindow() {
        InitializeComponent();
        SourceInitialized += (_, _) => StyleFrame();
        StateChanged += (_, _) => OnStateChanged();
        IsVisibleChanged += (_, _) => {
            // The window counts as visible only when it is shown and not minimized. OnStateChanged
            // repeats the same rule for state changes.
            if (DataContext is MainViewModel vm) vm.WindowVisible = IsVisible && WindowState != WindowState.Minimized;
        };
    }

    MainViewModel? Vm => DataContext as MainViewModel;

    void OnStateChanged() {
        // a maximized window spills past the screen by the border it draws; pad the content back in
        Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        if (DataContext is MainViewModel vm)
            vm.WindowVisible = IsVisible && WindowState != WindowState.Minimized;
    }

    void BusyOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        // Showing the overlay starts a full turn every 0.9 s, repeated forever. Hiding it passes
        // null, which stops the animation on SpinAngle.
        var anim = (bool)e.NewValue
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
            : null;
        SpinAngle.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
    }

    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void Maximize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        // During Quit, or when there is no view model, the close goes ahead without being
        // cancelled.
        if (App.Quitting || Vm is not { } vm) return;
        e.Cancel = true;                                  // close button tucks it into the tray or quits
        if (vm.Services.Settings.Current.General.CloseToTray) {
            Hide();
            if (!_toldAboutTray && vm.Services.Settings.Current.General.ShowNotifications) {
                _toldAboutTray = true;
                vm.TrayNotify?.Invoke("VelneLix is still running",
                    "Auto-boost keeps working from the tray. Right-click the icon to quit.");
            }
        } else ((App)System.Windows.Application.Current).Quit();
    }

    void StyleFrame() {
        try {
            // The handle exists only after SourceInitialized, which is why this runs from that
            // event. Any failure leaves the default frame.
            var h = new WindowInteropHelper(this).Handle;
            // The size argument 4 is the byte size of the int passed by reference.
            int corners = 2; DwmSetWindowAttribute(h, 33, ref corners, 4);    // rounded corners
            int border = 0x00352619;                                          // border colour
            DwmSetWindowAttribute(h, 34, ref border, 4);
        } catch { }
    }
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}
