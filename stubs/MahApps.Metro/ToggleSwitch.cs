// Stand-in for the MahApps.Metro library: ToggleSwitch, an on/off switch; a click flips IsOn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Drawn as a rounded track with a round knob: knob on the left and a grey track when off, knob
    /// on the right and the MahApps.Brushes.Accent track when on.
    /// </summary>
    public class ToggleSwitch : ButtonBase
    {
        private const string TrackPartName = "PART_Track";
        private const string KnobPartName = "PART_Knob";

        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
            nameof(IsOn), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ToggleSwitch()
        {
            Template = CreateTemplate();
        }

        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        protected override void OnClick()
        {
            IsOn = !IsOn;
            base.OnClick();
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory knob = new FrameworkElementFactory(typeof(Ellipse), KnobPartName);
            knob.SetValue(WidthProperty, 14.0);
            knob.SetValue(HeightProperty, 14.0);
            knob.SetValue(MarginProperty, new Thickness(2));
            knob.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knob.SetValue(Shape.FillProperty, Brushes.White);

            FrameworkElementFactory track = new FrameworkElementFactory(typeof(Border), TrackPartName);
            track.SetValue(WidthProperty, 36.0);
            track.SetValue(HeightProperty, 18.0);
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            track.SetValue(Border.BackgroundProperty, Brushes.Gray);
            track.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            track.AppendChild(knob);

            ControlTemplate template = new ControlTemplate(typeof(ToggleSwitch)) { VisualTree = track };
            Trigger on = new Trigger { Property = IsOnProperty, Value = true };
            on.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right, KnobPartName));
            on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("MahApps.Brushes.Accent"), TrackPartName));
            template.Triggers.Add(on);
            return template;
        }
    }
}
