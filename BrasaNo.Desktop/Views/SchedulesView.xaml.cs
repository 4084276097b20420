/*
 * Code-behind for the schedules view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView() => InitializeComponent();
}
