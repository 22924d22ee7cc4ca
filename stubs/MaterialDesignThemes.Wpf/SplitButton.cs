// Stand-in for the MaterialDesignThemes.Wpf library: SplitButton, a button with a split part (an
// arrow at its right) that opens PopupContent in a popup below the button.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf
{
    public class SplitButton : Button
    {
        private const string SplitPartName = "PART_Split";
        private const string PopupPartName = "PART_Popup";

        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            nameof(PopupContent), typeof(object), typeof(SplitButton), new PropertyMetadata(null));

        private Popup? _popup;

        public SplitButton()
        {
            Template = CreateTemplate();
            // A click inside the popup content (a choice made there) closes the popup.
            AddHandler(ClickEvent, new RoutedEventHandler(OnAnyClick));
        }

        public object? PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _popup = (Popup)GetTemplateChild(PopupPartName);
            ((Button)GetTemplateChild(SplitPartName)).Click += OnSplitPartClick;
        }

        private void OnSplitPartClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _popup!.IsOpen = !_popup.IsOpen;
        }

        private void OnAnyClick(object sender, RoutedEventArgs e)
        {
            if (_popup!.IsOpen && e.OriginalSource != this)
            {
                _popup.IsOpen = false;
            }
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory split = new FrameworkElementFactory(typeof(Button), SplitPartName);
            split.SetValue(DockPanel.DockProperty, Dock.Right);
            split.SetValue(ContentProperty, "\u25BE");
            split.SetValue(PaddingProperty, new Thickness(4, 0, 4, 0));
            split.SetValue(FocusableProperty, false);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
            content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            content.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(split);
            dock.AppendChild(content);

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.AppendChild(dock);

            FrameworkElementFactory popupContent = new FrameworkElementFactory(typeof(ContentPresenter));
            popupContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(PopupContentProperty));
            FrameworkElementFactory popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            popupBorder.SetValue(Border.PaddingProperty, new Thickness(4));
            popupBorder.SetResourceReference(Border.BackgroundProperty, "MaterialDesignPaper");
            popupBorder.SetResourceReference(Border.BorderBrushProperty, "MaterialDesignDivider");
            popupBorder.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "MaterialDesignBody");
            popupBorder.AppendChild(popupContent);
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup), PopupPartName);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.StaysOpenProperty, false);
            popup.AppendChild(popupBorder);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(border);
            root.AppendChild(popup);
            return new ControlTemplate(typeof(SplitButton)) { VisualTree = root };
        }
    }
}
