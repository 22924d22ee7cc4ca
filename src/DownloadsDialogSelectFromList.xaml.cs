/*
 * User control that shows a list of MediaInfo items through a view model built from the list it is
 * given, and lets the user select every entry or invert the current selection in formatosLista.
 * Any exception from either button is swallowed, so the selection simply stays as it was.
 */
using aTubeCatcher.Views.VideoConverterControls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// Interaction logic for DownloadsDialogSelectFromList.xaml
    /// </summary>
    public partial class DownloadsDialogSelectFromList : UserControl
    {
        public DownloadsDialogSelectFromList()
        {
            InitializeComponent();

                
        }
        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent runs before the view
        /// model is set as DataContext.
        /// </summary>
        public DownloadsDialogSelectFromList(List<MediaInfo> mediaList) :this()
        {
           
            
            this.DataContext = new DownloadsDialogSelectFromListViewModel(mediaList);
        }
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.formatosLista.SelectAll();
             }
            catch (Exception) { }
        }

        private void InvertSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the current selection first, because SelectedItems is cleared below and
                // could no longer be read; the set also makes each lookup cheap.
                HashSet<MediaInfo> selected = new HashSet<MediaInfo>();
                foreach (MediaInfo item in this.formatosLista.SelectedItems)
                {
                    selected.Add(item);
                }
                this.formatosLista.SelectedItems.Clear();
                // Example: items A, B, C with only B selected end up with A and C selected.
                foreach (MediaInfo item in this.formatosLista.Items)
                {
                    if (!selected.Contains(item))
                    {
                        this.formatosLista.SelectedItems.Add(item);
                    }
                }
                selected.Clear();
            }
            catch (Exception) { }
        }
    }
}
