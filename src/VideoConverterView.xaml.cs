/*
 * Gives the converter view a new VideoConverterViewModel as its data context, only when none is
 * set.
 */
using aTubeCatcher.ViewModels;

namespace aTubeCatcher
{
    /// <summary>
    /// Interaction logic for VideoConverterView.xaml
    /// </summary>
    public partial class VideoConverterView
    {
        public VideoConverterView()
        {
            InitializeComponent();
            // Checked after InitializeComponent, so a DataContext set in the XAML is kept.
            if (DataContext == null)
            {
                DataContext = new VideoConverterViewModel();
            }
        }
    }
}
