// Stand-in for the MaterialDesignThemes.Wpf library: PackIcon. The icon art is not rebuilt: an icon
// takes its place and size and draws nothing visible.
using System.Windows;
using System.Windows.Controls;
using Size = System.Windows.Size;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A blank placeholder for an icon: 16 x 16 unless Width/Height say otherwise. Kind takes enum
    /// values or, from XAML and bindings, their names as strings.
    /// </summary>
    public class PackIcon : Control
    {
        private const double DefaultSize = 16;

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind)));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(System.Math.Min(DefaultSize, constraint.Width), System.Math.Min(DefaultSize, constraint.Height));
        }
    }
}
