/*
 * Hosts the multi-format converter panel and creates its view model as the DataContext. An array
 * of file paths reaches the view model's file-selection command in one of two ways: passed in at
 * construction, or dropped on the list. Clicking the folder label opens that folder in Explorer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aTubeCatcher.Views.VideoConverterControls;

public partial class MultiformatVideoConverterView : UserControl
{
    public MultiformatVideoConverterView(object state)
        : this()
    {
        // The exact runtime type is compared, so only a string[] is forwarded and any other state
        // is ignored.
        if (state != null && DataContext is not null && state.GetType() == typeof(string[]))
        {
            ((MuiltiformatVideoConverterViewModel)DataContext).selectFile.Execute(state);
        }

    }

    public MultiformatVideoConverterView()
    {
        InitializeComponent();
        DataContext = new MuiltiformatVideoConverterViewModel();
    }


    private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Quoting the path keeps a folder name with spaces as a single Explorer argument;
            // launch failures are ignored.
            System.Diagnostics.Process.Start("explorer", "\"" + carpeta.Text + "\"");
        }
        catch (Exception)
        {

        }
    }

    private void chunksList_Drop(object sender, DragEventArgs e)
    {
        try
        {
            var selection = (string[])e.Data.GetData(DataFormats.FileDrop);
            btnSelectFiles?.Command?.Execute(selection);
        }
        catch (Exception)
        {

        }
    }
}
