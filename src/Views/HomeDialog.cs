/*
 * Home page whose content comes from its XAML; the constructor only builds that component tree.
 */
using aTubeCatcher.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for HomeDialog.xaml
    /// </summary>
    public partial class HomeDialog : Page
    {



        public HomeDialog()
        {
            InitializeComponent();

        }






    }
}
