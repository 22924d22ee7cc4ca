using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dragablz;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using aTubeCatcher.Properties;


namespace aTubeCatcher.Views.VideoConverterControls
{
    /// <summary>
    /// Lógica de interacción para JoinVideosView.xaml
    /// </summary>
    public partial class JoinVideosView : UserControl
    {

        /// <summary>
        /// Never assigned, so ItemDragCompleted always returns before logging the order.
        /// </summary>
        private object[] _order;

        public JoinVideosView(Object state) : this()
        {
            //llamado desde un drop de ficheros
            //UserControl hijo
            if (state != null && this.DataContext != null && state.GetType() == typeof(String[]))
            {
                (this.DataContext as JoinVideosViewModel).selectFile.Execute(state);
            }
        }

        public JoinVideosView()
        {
            InitializeComponent();
            this.DataContext = new JoinVideosViewModel();
            // Passing true for handledEventsToo means these log handlers run even when Dragablz
            // has already handled the drag events.
            this.joinVideosView.AddHandler(DragablzItem.DragStarted, new DragablzDragStartedEventHandler(this.ItemDragStarted), true);
            this.joinVideosView.AddHandler(DragablzItem.DragCompleted, new DragablzDragCompletedEventHandler(this.ItemDragCompleted), true);
        }

        private void ItemDragStarted(object sender, DragablzDragStartedEventArgs e)
        {
            object content = ((FrameworkElement)e.DragablzItem).DataContext;
            System.Diagnostics.Trace.WriteLine(string.Format("User started to drag item: {0}.", content));
        }

        private void ItemDragCompleted(object sender, DragablzDragCompletedEventArgs e)
        {
            object content = ((FrameworkElement)e.DragablzItem).DataContext;
            System.Diagnostics.Trace.WriteLine(string.Format("User finished dragging item: {0}.", content));

            if (_order == null) return;

            System.Diagnostics.Trace.Write("Order is now: ");
            foreach (var item in _order)
            {
                System.Diagnostics.Trace.Write(item?.ToString() + " ");
            }
            System.Diagnostics.Trace.WriteLine("");
        }

        /// <summary>
        /// Renumbers ids from 1 in the new visual order, e.g. three items become 1, 2, 3 top to
        /// bottom, and moves the bound list into that order for the join, as the control reorders
        /// only its display.
        /// </summary>
        private void StackPositionMonitor_OnOrderChanged(object sender, OrderChangedEventArgs e)
        {
            try
            {
                //renumerar la lista
                var fileList = (this.DataContext as JoinVideosViewModel).fileList;
                int i = 0;
                (e.NewOrder as object[]).ToList().ForEach((x) => 
                {
                    var item = (x as MyLibraryItem);
                    // Any item that is not a MyLibraryItem throws here, so neither the renumbering
                    // nor the reordering is completed.
                    item.id = ++i;
                    fileList.Move(fileList.IndexOf(item), i - 1);
                });
            }
            catch (Exception)
            {

            }

        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("explorer", "\"" + this.carpeta.Text + "\"");
            }
            catch (Exception)
            {
            }
        }


        private void DragablzItemsControl_Drop(object sender, DragEventArgs e)
        {
            try
            {
                String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
                if (this.btnAddFiles.Command != null) this.btnAddFiles.Command.Execute(files);
            }
            catch (Exception)
            {
            }
        }
    }
}
