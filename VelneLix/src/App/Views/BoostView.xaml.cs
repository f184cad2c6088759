/*
 * Code-behind only calls InitializeComponent to load the boost view's XAML.
 */
using System.Windows;
using System.Windows.Controls;
using VelneLix.Core;
using VelneLix.App.Dialogs;
using VelneLix.App.ViewModels;

namespace VelneLix.App.Views;

public partial class BoostView : UserControl {
    public BoostView() => InitializeComponent();
}
