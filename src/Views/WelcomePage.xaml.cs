/*
 * Welcome page whose checkbox stores the don't-show-again choice in the user settings and saves it
 * right away. Any failure is ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : UserControl
    {
        public WelcomePage()
        {
            InitializeComponent();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked.Value throws when the checkbox is in its indeterminate state. The
                // catch then skips both the change and the save.
                Properties.Settings.Default.DontShowWelcomeTip = this.CheckDontShowAgain.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
