using System.Windows;

namespace AACommServer {
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application {
    /// <summary>
    /// The main window opens through StartupUri in App.xaml.
    /// </summary>
    public App() {
    }
}
}
