/*
 * Code-behind only calls InitializeComponent; the dashboard view has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using VelneLix.Core;
using VelneLix.App.ViewModels;

namespace VelneLix.App.Views;

public partial class DashboardView : UserControl {
    public DashboardView() => InitializeComponent();
}
