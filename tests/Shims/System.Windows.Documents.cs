// Test-side shim: VideoConverter.cs and WebDownloader.cs import System.Windows.Documents; nothing linked uses a type from it.
namespace System.Windows.Documents
{
}
