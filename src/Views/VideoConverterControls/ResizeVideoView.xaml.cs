/*
 * Hosts the resize and trim panel with ResizeViewModel as its DataContext. A single path string
 * given at construction goes straight to the selectFile command, which skips the file dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aTubeCatcher.Views.VideoConverterControls;

public partial class ResizeVideoView : UserControl
{
    public ResizeVideoView(object state)
        : this()
    {
        // Only a state whose runtime type is exactly string is forwarded; anything else leaves the
        // view empty.
        if (state != null && (DataContext is not null) && (state.GetType() == typeof(string)))
        {
            ((ResizeViewModel)DataContext).selectFile.Execute(state);
        }

    }

    public ResizeVideoView()
    {
        InitializeComponent();
        DataContext = new ResizeViewModel();
    }

    private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Quoting the folder path keeps names with spaces as one argument; failures to start
            // Explorer are swallowed.
            System.Diagnostics.Process.Start("explorer", "\"" + carpeta.Text + "\"");
        }
        catch (Exception)
        {

        }
    }

}
