/*
 * Code-behind for the licence view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
