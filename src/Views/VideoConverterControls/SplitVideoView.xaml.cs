/*
 * Hosts the video split panel with SplitVideoViewModel as its DataContext. A path string given at
 * construction goes to selectFile, and files dropped on the list go to the select-file button's
 * command. Clicking the folder label opens that folder in Explorer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aTubeCatcher.Views.VideoConverterControls;

public partial class SplitVideoView : UserControl
{
    public SplitVideoView(object state)
        : this()
    {
        // Only an object whose runtime type is exactly string is forwarded; other states are
        // ignored.
        if (state != null && (DataContext is not null) && state.GetType() == typeof(string))
        {
            ((SplitVideoViewModel)DataContext).selectFile.Execute(state);
        }
    }

    public SplitVideoView()
    {
        InitializeComponent();
        DataContext = new SplitVideoViewModel();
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

    private void chunksList_Drop(object sender, DragEventArgs e)
    {
        try
        {
            // GetData returns the dropped paths as a string array; an exception from the cast or
            // from the command is swallowed, so a bad drop leaves the view unchanged.
            var selection = (string[])e.Data.GetData(DataFormats.FileDrop);
            btnSelectFile?.Command?.Execute(selection);
        }
        catch (Exception)
        {

        }
    }
}
