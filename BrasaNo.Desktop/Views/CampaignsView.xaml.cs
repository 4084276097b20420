/*
 * Code-behind for the campaigns view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class CampaignsView : UserControl
{
    public CampaignsView() => InitializeComponent();
}
