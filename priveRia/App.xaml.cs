using System.Windows;

namespace priveRia
{
    /// <summary>
    /// The program's start: App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
