/*
 * Code-behind for the help view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class HelpView : UserControl
{
    public HelpView() => InitializeComponent();
}
