/*
 * Shows link history through a LinkHistoryViewModel that it creates, loading the data
 * asynchronously once the view is loaded.
 */
using aTubeCatcher.ViewModels;
using System.Windows.Controls;
using System.Windows;
using aTubeCatcher.Views;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for LinkHistoryView.xaml
    /// </summary>
    public partial class LinkHistoryView : UserControl
    {
        public LinkHistoryView()
        {
            // DataContext is assigned before InitializeComponent, so XAML bindings resolve against
            // this view model from the start.
            this.DataContext = new LinkHistoryViewModel();
            InitializeComponent();
            this.Loaded += LinkHistoryView_Loaded;
        }


        private async void LinkHistoryView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LinkHistoryViewModel vm)
                await vm.Load();
        }

    }
}
