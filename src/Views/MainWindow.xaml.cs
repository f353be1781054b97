using System.Windows;

namespace DCSCockpitLauncher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    public void ForceExit() => Application.Current.Shutdown();

    public void MarkComPortsClosed() { }
}
