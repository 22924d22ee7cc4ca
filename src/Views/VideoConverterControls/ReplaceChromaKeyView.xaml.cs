/*
 * Hosts the chroma-key replacement panel with its view model as DataContext, and opens the folder
 * shown in the carpeta text in Explorer when that text is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aTubeCatcher.Views.VideoConverterControls;

public partial class ReplaceChromaKeyView : UserControl
{
    public ReplaceChromaKeyView()
    {
        InitializeComponent();
        DataContext = new ReplaceChromaKeyViewModel();
    }

    private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start("explorer", "\"" + carpeta.Text + "\"");
        }
        catch (Exception)
        {

        }
    }


}
