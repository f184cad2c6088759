/*
 * Code-behind only loads the tweaks view's XAML; it adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using VelneLix.App.ViewModels;

namespace VelneLix.App.Views;

public partial class TweaksView : UserControl {
    public TweaksView() => InitializeComponent();
}
