/*
 * Presents the application settings: the display language, the torrent and library folders, the
 * media player executable and clearing of cached thumbnail files. Languages are found on a
 * thread-pool thread and then added to the list box through the dispatcher. Applying a language
 * builds a new main window under the chosen culture and stores the language and flow direction in
 * Settings. Folder and file choices are written to Settings only after existence and, for folders,
 * write checks. Settings are also saved when the control unloads. Many handlers swallow
 * exceptions, so a failure leaves settings unchanged and shows nothing.
 */
using aTubeCatcher.Properties;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Globalization;
using aTubeCatcher.Views;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for GeneralSettings.xaml
    /// </summary>
    public partial class GeneralSettings : UserControl
    {
        public GeneralSettings()
        {
            InitializeComponent();
            // Saving on Unloaded persists the current Settings values when this panel leaves the
            // visual tree, even if Save was never clicked.
            this.Unloaded += GeneralSettings_Unloaded;
            try
            {
                // The culture scan runs off the UI thread, and PopulateSupportedLanguages marshals
                // only the list updates back through Dispatcher.Invoke.
                Task.Run(() =>
                {
                    PopulateSupportedLanguages();
                });
            }
            catch (Exception)
            {

            }
        }

        private void GeneralSettings_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Expander expander && MainScrollView != null)
                {
                    // Get the position of the expander in the ScrollViewer
                    var relativePosition = expander.TranslatePoint(new System.Windows.Point(0, 0), MainScrollView);

                    // Scroll the ScrollViewer to the position of the expander
                    double adjustedOffset = MainScrollView.VerticalOffset + relativePosition.Y;
                    MainScrollView.ScrollToVerticalOffset(adjustedOffset);
                }
            }
            catch (Exception)
            {
            }

        }

        private void PopulateSupportedLanguages()
        {
            var supported = GetSupportedLanguages();

            // Invoke blocks the background thread until the list is rebuilt. Clearing first means
            // the list holds only this scan's cultures.
            this.Dispatcher.Invoke(() =>
            {
                listBoxLanguages.Items.Clear();

                foreach (var culture in supported)
                {
                    listBoxLanguages.Items.Add(culture);

                    // Matching uses only the two-letter code, so en, en-US and en-GB all match an
                    // en-US current culture. Each match overwrites SelectedItem, so the last match
                    // in scan order stays selected.
                    if (AreCulturesEqual(CultureInfo.CurrentCulture, culture))
                    {
                        listBoxLanguages.SelectedItem = culture;
                    }
                }
            });
        }

        private bool AreCulturesEqual(CultureInfo culture1, CultureInfo culture2)
        {
            // Region is ignored and case does not matter, so "fr-FR" and "fr-CA" compare equal.
            return culture1.TwoLetterISOLanguageName.Equals(culture2.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase);
        }

        private List<CultureInfo> GetSupportedLanguages()
        {
            var supportedCultures = new List<CultureInfo>();
            var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            foreach (var culture in cultures)
            {
                try
                {
                    // With tryParents false, a culture counts only if a resource set exists for
                    // that culture itself rather than through fallback to a parent. The
                    // per-culture catch drops only the culture whose lookup throws.
                    var resourceSet = aTubeCatcher.Properties.Resources.ResourceManager.GetResourceSet(culture, true, false);
                    if (resourceSet != null)
                    {
                        supportedCultures.Add(culture);
                    }
                }
                catch (Exception)
                {
                }
            }

            return supportedCultures;
        }

        private void listBoxLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Apply button is enabled only while a language is selected.
            if (listBoxLanguages.SelectedItem != null)
            {
                ButtonApplyNewCulture.IsEnabled = true;
            }
            else
            {
                ButtonApplyNewCulture.IsEnabled = false;
            }
        }



        private void ButtonApplyNewCulture_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxLanguages.SelectedItem != null)
            {
                var cultureInfo = listBoxLanguages.SelectedItem as CultureInfo;
                if (cultureInfo != null)
                {
                    // The previous cultures are kept so a No answer can restore the thread to its
                    // earlier state.
                    var oldUICulture = Thread.CurrentThread.CurrentUICulture;
                    var oldCulture = Thread.CurrentThread.CurrentCulture;
                    // Set the culture of the current thread
                    Thread.CurrentThread.CurrentUICulture = cultureInfo;
                    // Both cultures change before the prompt, so it shows in the chosen language;
                    // a No puts the earlier ones back.
                    Thread.CurrentThread.CurrentCulture = cultureInfo;

                    if (MessageBox.Show(Properties.Resources.ConfirmChanges, "Restart App", MessageBoxButton.YesNo,
                         MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {

                        // The new window is created after the thread culture changes, so its
                        // resource lookups use the chosen language. It becomes MainWindow before
                        // the old window closes, so closing the old one is not closing the
                        // application's main window.
                        Window owner = Application.Current.MainWindow;
                        Application.Current.MainWindow = new MainWindow();

                        // For a right-to-left language such as "ar-SA", IsRightToLeft is true, so
                        // the flag is stored and the new window flows right to left.
                        if (cultureInfo.TextInfo.IsRightToLeft)
                        {
                            // The selected language is right-to-left
                            Settings.Default.FlowDirectionRightToLeft = true;
                            Application.Current.MainWindow.FlowDirection = FlowDirection.RightToLeft;

                        }
                        else
                        {
                            // The selected language is left-to-right
                            Settings.Default.FlowDirectionRightToLeft = false;
                            Application.Current.MainWindow.FlowDirection = FlowDirection.LeftToRight;
                        }

                        // The culture's full name, for example "fr-FR", is stored so it can be
                        // read back later.
                        Settings.Default.Language = cultureInfo.Name;
                        Settings.Default.Save();
                        Application.Current.MainWindow.Show();
                        // The old window is closed only after the replacement is shown.
                        owner.Close();

                    }
                    else
                    {
                        Thread.CurrentThread.CurrentUICulture = oldUICulture;
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                    }
                }
            }
            else
            {
                // A click with no selection only disables the button.
                ButtonApplyNewCulture.IsEnabled = false;
            }

        }


        private void Button_Click_Torrents(object sender, RoutedEventArgs e)
        {
            try
            {
                string selectedPath = null;
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.AutoUpgradeEnabled = true;
                dlg.InitialDirectory = Settings.Default.MyLibraryPath;
                // The dialog's return value is not checked. The choice is accepted only if
                // SelectedPath names an existing directory, and a cancel with an empty path fails
                // Directory.Exists.
                dlg.ShowDialog();
                if (Directory.Exists(dlg.SelectedPath))
                {
                    selectedPath = dlg.SelectedPath;
                }

                if (!string.IsNullOrEmpty(selectedPath))
                {
                    // A folder that exists but fails the write check shows an error and leaves
                    // DefaultTorrentDownloadsPath unchanged.
                    if (StorageManager.CanWriteToDirectory(selectedPath))
                    {
                        Settings.Default.DefaultTorrentDownloadsPath = selectedPath;
                        Settings.Default.Save();
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.CannotWriteOnSelectedFolder, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error  );
                    }

                }

            }
            catch (Exception)
            {
            }
        }

        private void Button_Click_Library(object sender, RoutedEventArgs e)
        {
            try
            {
                string selectedPath = null;
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.AutoUpgradeEnabled = true;
                dlg.InitialDirectory = Settings.Default.MyLibraryPath;
                dlg.ShowDialog();
                if (Directory.Exists(dlg.SelectedPath)) {

                    selectedPath = dlg.SelectedPath;
                
                }
                
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    // As with the torrent folder, MyLibraryPath changes only for an existing
                    // folder that passes the write check.
                    if (StorageManager.CanWriteToDirectory(selectedPath))
                    {
                        Settings.Default.MyLibraryPath = selectedPath;
                        Settings.Default.Save();
                    }
                    else
                    {

                        MessageBox.Show(Properties.Resources.CannotWriteOnSelectedFolder, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }

            }
            catch (Exception)
            {
            }
        }

        private void Button_Click_MediaPlayer(object sender, RoutedEventArgs e)
        {
            try
            {
                // FileDialog custom location
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                dlg.AddExtension = true;
                dlg.CheckFileExists = true;
                dlg.CheckPathExists = true;
                dlg.AutoUpgradeEnabled = true;
                dlg.DefaultExt = ".exe"; // Default file extension
                dlg.Filter = "Executable files (*.exe)|*.exe"; // Filter files by extension
                dlg.Multiselect = false;
                dlg.Title = "Please select the video player executable";

                dlg.ShowDialog();
                // Cancelling leaves FileName empty, File.Exists returns false, and the stored
                // player path stays as it was.
                if (File.Exists(dlg.FileName))
                {
                    Settings.Default.DefaultMediaPlayerPath = dlg.FileName;
                    Settings.Default.Save();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Button_Click_Save(object sender, RoutedEventArgs e)
        {

            try
            {
                // Explicit save of the current Settings values; any error is swallowed and not
                // reported.
                Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        private void ButtonForDeleteThmbnailTempFiles_click(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show(Properties.Resources.DoYouWantToContinue, Properties.Resources.DeleteTempFiles, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // The button is disabled on confirmation, and nothing in this method enables it
                // again.
                ButtonForDeleteTumbnailTempFiles.IsEnabled = false;
                try
                {
                    var folder = StorageManager.getCacheTempFolder();
                    if (Directory.Exists(folder))
                    {
                        DirectoryInfo directory = new DirectoryInfo(folder);
                        // Only files directly in the cache folder are deleted, and subfolders are
                        // left alone. Each delete has its own catch, so a locked file is skipped
                        // and the rest are still removed.
                        foreach (FileInfo file in directory.GetFiles())
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
