/*
 * Code-behind for the stories view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrasaNo.Desktop.Views;

public partial class StoriesView : UserControl
{
    public StoriesView() => InitializeComponent();
}
