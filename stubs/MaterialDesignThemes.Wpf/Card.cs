// Stand-in for the MaterialDesignThemes.Wpf library: Card, a content control drawn as a rounded panel
// in the theme's card colour.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        public Card()
        {
            SetResourceReference(BackgroundProperty, "MaterialDesignCardBackground");

            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(Card)) { VisualTree = border };
        }
    }
}
