// Test-side shim: WPF's file and folder pickers. Nobody is there to choose, so each is cancelled.
namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        public bool? ShowDialog() => false;
    }

    public class OpenFileDialog : CommonDialog
    {
        public bool Multiselect { get; set; }
        public string Filter { get; set; }
        public string[] FileNames { get; } = System.Array.Empty<string>();
    }

    public class OpenFolderDialog : CommonDialog
    {
        public string InitialDirectory { get; set; }
        public string FolderName { get; } = "";
    }
}
