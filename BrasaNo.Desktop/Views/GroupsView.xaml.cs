/*
 * Code-behind for the groups view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class GroupsView : UserControl
{
    public GroupsView() => InitializeComponent();
}
