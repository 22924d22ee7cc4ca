// Test-side shim: WPF's Control, the base of the PackIcon stand-in.
namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }
}
