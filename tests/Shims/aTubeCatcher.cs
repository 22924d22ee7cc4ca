// Test-side shim for what App.xaml.cs needs from outside its own file and plain net10.0 cannot give:
// the part WPF's markup compiler generates from App.xaml (App's base class), and MainWindow, whose
// code-behind (MainWindow.xaml.cs) would bring in every view and view model of the program. The tests
// never create either; App.AppBaseDir() is what they use.
namespace aTubeCatcher
{
    public partial class App : System.Windows.Application
    {
    }

    public class MainWindow
    {
        public void SetCaptionColor(int color)
        {
        }
    }
}
