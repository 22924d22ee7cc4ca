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
        /// bottom, and stores that order for the join.
        /// </summary>
        private void StackPositionMonitor_OnOrderChanged(object sender, OrderChangedEventArgs e)
        {
            try
            {
                //renumerar la lista
                int i = 0;
                (e.NewOrder as object[]).ToList().ForEach((x) => 
                {
                    var item = (x as MyLibraryItem);
                    // Any item that is not a MyLibraryItem throws here, so neither the renumbering
                    // nor the stored order is completed.
                    item.id = ++i;
                });

                ((this.DataContext as JoinVideosViewModel)._orderedFileList) = e.NewOrder;
            }
            catch (Exception)
            {

            }

        }

        private void Carpeta_MouseDown(object sender, MouseButtonEventArgs e)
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
