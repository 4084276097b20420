/*
 * Code-behind for the main window; it loads its XAML and puts the app's name and version in the
 * title.
 */
using System.Windows;
using BrasaNo.Core;

namespace BrasaNo.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = $"{AppInfo.Name} {AppInfo.Version}";
    }
}
