using aTubeCatcher.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static aTubeCatcher.Views.ResetDownloadsListView;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for ResetDownloadsListView.xaml
    /// </summary>
    public partial class ResetDownloadsListView : UserControl
    {
        /// <summary>
        /// Has no behavior of its own: its buttons close the dialog with 1 (remove finished
        /// downloads), 2 (stop all and clear the list) or null (cancel).
        /// </summary>
        public ResetDownloadsListView()
        {
            InitializeComponent();
        }
    }
}
