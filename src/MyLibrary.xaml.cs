using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// The media library tab. All its state and commands live in MyLibraryViewModel, which this
    /// view creates; the view only shows them.
    /// </summary>
    public partial class MyLibrary : UserControl
    {
        public MyLibrary()
        {
            InitializeComponent();
            DataContext = new MyLibraryViewModel();
        }
    }
}
