// Stand-in for the MahApps.Metro library: NumericUpDown, a number box with buttons that step the value
// down and up.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Value is typed into the text box (read when it loses focus; empty means null) or stepped by
    /// Interval with the - and + buttons; it never goes below Minimum.
    /// </summary>
    public class NumericUpDown : Control
    {
        private const string DownPartName = "PART_Down";
        private const string UpPartName = "PART_Up";

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(
            nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1.0));

        public NumericUpDown()
        {
            Template = CreateTemplate();
        }

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ((ButtonBase)GetTemplateChild(DownPartName)).Click += OnDownClick;
            ((ButtonBase)GetTemplateChild(UpPartName)).Click += OnUpClick;
        }

        private void OnDownClick(object sender, RoutedEventArgs e)
        {
            Value = (Value ?? 0) - Interval;
        }

        private void OnUpClick(object sender, RoutedEventArgs e)
        {
            Value = (Value ?? 0) + Interval;
        }

        private static object? CoerceValue(DependencyObject d, object? baseValue)
        {
            double? value = (double?)baseValue;
            double minimum = ((NumericUpDown)d).Minimum;
            // Value is held only at or above Minimum in this stub; MahApps also has a Maximum and
            // clamps Value to it.
            return value.HasValue && value.Value < minimum ? minimum : value;
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBox));
            text.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                TargetNullValue = string.Empty,
            });

            FrameworkElementFactory down = new FrameworkElementFactory(typeof(RepeatButton), DownPartName);
            down.SetValue(ContentControl.ContentProperty, "\u2212");
            down.SetValue(MinWidthProperty, 22.0);
            FrameworkElementFactory up = new FrameworkElementFactory(typeof(RepeatButton), UpPartName);
            up.SetValue(ContentControl.ContentProperty, "+");
            up.SetValue(MinWidthProperty, 22.0);

            FrameworkElementFactory buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            buttons.AppendChild(down);
            buttons.AppendChild(up);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(DockPanel));
            root.AppendChild(buttons);
            root.AppendChild(text);
            return new ControlTemplate(typeof(NumericUpDown)) { VisualTree = root };
        }
    }
}
