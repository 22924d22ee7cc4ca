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
        /// Has no behavior; it only supplies an empty view.
        /// </summary>
        public ResetDownloadsListView()
        {
            InitializeComponent();
        }
    }
}
