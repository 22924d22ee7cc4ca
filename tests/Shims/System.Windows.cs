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

    public class DependencyObject
    {
        private readonly Collections.Generic.Dictionary<DependencyProperty, object> values = new();
        public object GetValue(DependencyProperty property) => values.TryGetValue(property, out object value) ? value : null;
        public void SetValue(DependencyProperty property, object value) => values[property] = value;
    }

    public class DependencyProperty
    {
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
            => new DependencyProperty();
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { }
    }

    public class FrameworkPropertyMetadata : PropertyMetadata
    {
        public FrameworkPropertyMetadata(object defaultValue) : base(defaultValue) { }
    }

    public class FrameworkElement : DependencyObject
    {
        protected virtual Size MeasureOverride(Size availableSize) => availableSize;
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public enum MessageBoxButton { }

    public enum MessageBoxImage { }

    public enum MessageBoxResult { None }

    /// <summary>No one is there to answer: every box returns the default result.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBoxResult.None;
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
            => defaultResult;
    }
}
