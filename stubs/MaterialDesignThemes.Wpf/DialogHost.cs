// Stand-in for the MaterialDesignThemes.Wpf library: DialogHost, which shows a dialog over its own
// content, with the close command and the opened/closing event arguments its callers use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    /// <summary>Raised once the dialog content is shown on its host.</summary>
    public class DialogOpenedEventArgs : EventArgs
    {
    }

    /// <summary>Raised before a dialog closes; Parameter is the value the dialog closes with.</summary>
    public class DialogClosingEventArgs : EventArgs
    {
        internal DialogClosingEventArgs(object? parameter)
        {
            Parameter = parameter;
        }

        public object? Parameter { get; }
    }

    /// <summary>
    /// The type of <see cref="DialogHost.CloseDialogCommand"/>. With a target it is an ordinary routed
    /// command: it bubbles from the target to the nearest DialogHost with an open dialog, which closes
    /// with the command parameter. With a null target it picks the target itself: the keyboard focus
    /// when that lies inside an open dialog, otherwise the dialog opened most recently and still open.
    /// </summary>
    public sealed class DialogCloseCommand : RoutedCommand
    {
        internal DialogCloseCommand() : base("CloseDialog", typeof(DialogHost))
        {
        }

        public new void Execute(object? parameter, IInputElement? target)
        {
            base.Execute(parameter, target ?? DialogHost.DefaultCloseTarget());
        }
    }

    /// <summary>
    /// Shows dialog content in a layer above its own content. Each loaded host is registered under its
    /// Identifier; it holds at most one open dialog.
    /// </summary>
    public class DialogHost : ContentControl
    {
        private const string ContentPartName = "PART_Content";
        private const string OverlayPartName = "PART_Overlay";
        private const string DialogPartName = "PART_Dialog";

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            "DialogContent", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly DialogCloseCommand CloseDialogCommand = new DialogCloseCommand();

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        // Hosts with an open dialog, oldest first.
        private static readonly List<DialogHost> OpenHosts = new List<DialogHost>();

        private TaskCompletionSource<object?>? _dialogTask;
        private DialogClosingEventHandler? _closingHandler;

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(DialogHost),
                new CommandBinding(CloseDialogCommand, OnCloseDialogExecuted, OnCloseDialogCanExecute));
        }

        public DialogHost()
        {
            Template = CreateTemplate();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public object? Identifier
        {
            get { return GetValue(IdentifierProperty); }
            set { SetValue(IdentifierProperty, value); }
        }

        public static Task<object?> Show(object content, object? identifier)
        {
            return Show(content, identifier, null, null);
        }

        public static Task<object?> Show(object content, object? identifier, DialogClosingEventHandler? closingEventHandler)
        {
            return Show(content, identifier, null, closingEventHandler);
        }

        /// <summary>
        /// Shows the content on the host with that Identifier. The task completes, after the closing
        /// handler ran, with the parameter the dialog was closed with. A missing host or a dialog
        /// already open on the host faults the task.
        /// </summary>
        public static async Task<object?> Show(object content, object? identifier,
            DialogOpenedEventHandler? openedEventHandler, DialogClosingEventHandler? closingEventHandler)
        {
            return await FindHost(identifier).Open(content, openedEventHandler, closingEventHandler);
        }

        public static bool IsDialogOpen(object? identifier)
        {
            return FindHost(identifier)._dialogTask != null;
        }

        /// <summary>Closes the host's open dialog with a null parameter.</summary>
        public static void Close(object? identifier)
        {
            FindHost(identifier).CloseDialog(null);
        }

        internal static IInputElement? DefaultCloseTarget()
        {
            if (Keyboard.FocusedElement is Visual focused)
            {
                foreach (DialogHost host in OpenHosts)
                {
                    if (host.GetTemplateChild(DialogPartName) is Visual dialogLayer && dialogLayer.IsAncestorOf(focused))
                    {
                        return (IInputElement)focused;
                    }
                }
            }
            if (OpenHosts.Count == 0)
            {
                return null;
            }
            return OpenHosts[OpenHosts.Count - 1].GetTemplateChild(DialogPartName) as IInputElement;
        }

        private static DialogHost FindHost(object? identifier)
        {
            for (int i = LoadedHosts.Count - 1; i >= 0; i--)
            {
                if (Equals(LoadedHosts[i].Identifier, identifier))
                {
                    return LoadedHosts[i];
                }
            }
            throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{identifier}'.");
        }

        private Task<object?> Open(object content, DialogOpenedEventHandler? openedEventHandler, DialogClosingEventHandler? closingEventHandler)
        {
            if (_dialogTask != null)
            {
                throw new InvalidOperationException($"The DialogHost '{Identifier}' already shows a dialog.");
            }

            _dialogTask = new TaskCompletionSource<object?>();
            _closingHandler = closingEventHandler;
            OpenHosts.Add(this);
            SetValue(DialogContentProperty, content);
            SetValue(IsOpenProperty, true);
            CommandManager.InvalidateRequerySuggested();

            openedEventHandler?.Invoke(this, new DialogOpenedEventArgs());
            return _dialogTask.Task;
        }

        private void CloseDialog(object? parameter)
        {
            _closingHandler?.Invoke(this, new DialogClosingEventArgs(parameter));

            // The host is reset before the task completes, so code awaiting Show may open the next
            // dialog on it at once; the content is detached so it can be shown again later.
            TaskCompletionSource<object?> dialogTask = _dialogTask!;
            _dialogTask = null;
            _closingHandler = null;
            OpenHosts.Remove(this);
            SetValue(IsOpenProperty, false);
            SetValue(DialogContentProperty, null);

            dialogTask.SetResult(parameter);
        }

        private static void OnCloseDialogExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // A host without an open dialog leaves the command to an outer host.
            DialogHost host = (DialogHost)sender;
            if (host._dialogTask != null)
            {
                e.Handled = true;
                host.CloseDialog(e.Parameter);
            }
        }

        private static void OnCloseDialogCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            DialogHost host = (DialogHost)sender;
            if (host._dialogTask != null)
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!LoadedHosts.Contains(this))
            {
                LoadedHosts.Add(this);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            LoadedHosts.Remove(this);
        }

        /// <summary>
        /// A grid holding the host's own content and, above it, a dimming layer with the dialog content
        /// centred on a paper-coloured card. While a dialog is open the layer is shown and the content
        /// behind it is disabled.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter), ContentPartName);

            FrameworkElementFactory dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DialogContentProperty));

            FrameworkElementFactory card = new FrameworkElementFactory(typeof(Border), DialogPartName);
            card.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            card.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            card.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            card.SetResourceReference(Border.BackgroundProperty, "MaterialDesignPaper");
            card.SetResourceReference(TextElement.ForegroundProperty, "MaterialDesignBody");
            card.AppendChild(dialog);

            SolidColorBrush dim = PaletteHelper.Brush(Color.FromArgb(0x80, 0, 0, 0));
            FrameworkElementFactory overlay = new FrameworkElementFactory(typeof(Grid), OverlayPartName);
            overlay.SetValue(Panel.BackgroundProperty, dim);
            overlay.SetValue(VisibilityProperty, Visibility.Collapsed);
            overlay.AppendChild(card);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);

            Trigger open = new Trigger { Property = IsOpenProperty, Value = true };
            open.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, OverlayPartName));
            open.Setters.Add(new Setter(IsEnabledProperty, false, ContentPartName));

            ControlTemplate template = new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
            template.Triggers.Add(open);
            return template;
        }
    }
}
