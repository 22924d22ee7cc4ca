// Test-side shim: the few WPF types in System.Windows that the linked program and stub files touch.
// Plain net10.0 has no WPF; these keep the linked code compiling and run no UI. There is no running
// application in the tests, so Application.Current stays null.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
        protected virtual void OnStartup(StartupEventArgs e) { }
        protected virtual void OnExit(ExitEventArgs e) { }
    }

    public class ResourceDictionary : Collections.Generic.Dictionary<object, object> { }

    public class StartupEventArgs
    {
        public string[] Args { get; } = Array.Empty<string>();
    }

    public class ExitEventArgs { }

    public enum FlowDirection { }

    public enum MessageBoxButton { }

    public enum MessageBoxImage { }

    public enum MessageBoxResult { }

    /// <summary>No one is there to answer: every box returns the default result.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => default;
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
            => defaultResult;
    }
}
