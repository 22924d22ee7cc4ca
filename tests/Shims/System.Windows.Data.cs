// Test-side shim: the program's global usings import System.Windows.Data; nothing linked uses a type from it.
namespace System.Windows.Data
{
}
