using System.Windows;

// The default styles of the custom controls are in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace WbfsSync
{
    /// <summary>
    /// The program: its resources are in App.xaml, and it opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
