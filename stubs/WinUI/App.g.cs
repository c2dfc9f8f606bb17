// Stand-in for what the WinUI XAML compiler generates from App.xaml: InitializeComponent and the
// program's entry point.
namespace Zipport.WinUI;

public partial class App
{
    private void InitializeComponent() { }

    [STAThread]
    public static void Main() => Microsoft.UI.Xaml.Application.Start(_ => new App());
}
