/*
 * Code-behind for the contents view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class ContentsView : UserControl
{
    public ContentsView() => InitializeComponent();
}
