/*
 * Downloads the installer named by SearchUpdatesDialog.updateInfo into a writable folder and runs
 * it. DownloadButton_Click chooses the folder, refreshes the update info and streams the file
 * through DownloadFileFromUrl, which passes the running byte total to ReportProgress. On success
 * it starts the installer and shuts the application down; otherwise it shows an error and runs the
 * website button's command. The token source is shared by the copy loop and CancelButton_Click:
 * cancelling stops the loop at the next chunk and makes the click handler delete the partial file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Interaction logic for DownloadUpdateDialog.xaml
    /// </summary>
    public partial class DownloadUpdateDialog : UserControl
    {
		public DownloadUpdateDialog()
		{
			InitializeComponent();
            // Created once per dialog and cancelled only by CancelButton_Click.
            cts = new CancellationTokenSource();

        }

		static string GetFileNameFromUri(Uri uri)
		{
			// LocalPath excludes any query string, so this yields the last path segment, e.g.
			// setup.exe.
			return Path.GetFileName(uri.LocalPath);
		}

        CancellationTokenSource cts;

		private async void DownloadButton_Click(object sender, RoutedEventArgs e)
		{
            try
            {

                ProgressbarDownloadUpdate.Visibility = Visibility.Visible;
                // The button is never re-enabled, so this dialog instance starts at most one
                // download.
                if (sender is Button btn)
                {
                    btn.IsEnabled = false;
                }

                // Falls back from the user's Downloads folder to Documents, then to the cache temp
                // folder, testing write access at each step.
                var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (!StorageManager.CanWriteToDirectory(downloadsFolder))
                {
                    downloadsFolder = Path.Combine(new string[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    });
                }
                if (!StorageManager.CanWriteToDirectory(downloadsFolder))
                {
                    downloadsFolder = StorageManager.getCacheTempFolder();
                }

                string filePath = null;

                try
                {
                    // A failed check is ignored, and whatever updateInfo already held is used.
                    await SearchUpdatesDialog.isUpdateAvailable();
                }catch (Exception) { }
               
                // When no installer URL is known, a fixed default is written into the shared
                // updateInfo, so the branch below runs.
                if (string.IsNullOrEmpty(SearchUpdatesDialog.updateInfo.installer_url))
                {
                    SearchUpdatesDialog.updateInfo.installer_url = "https://files.example/installer.exe";
                }
                
                if (!string.IsNullOrEmpty(SearchUpdatesDialog.updateInfo.installer_url))
                {
                    filePath = Path.Combine(downloadsFolder, GetFileNameFromUri(new Uri(SearchUpdatesDialog.updateInfo.installer_url)));
                    
                    await DownloadFileFromUrl(SearchUpdatesDialog.updateInfo.installer_url, filePath, ReportProgress);
                }

                // filePath stays null if no download ran, and File.Exists(null) is false, so that
                // case takes the error branch.
                if (File.Exists(filePath))
                {
                    // A cancelled download leaves a partial file, which is deleted rather than
                    // launched.
                    if (cts.IsCancellationRequested)
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.AutoUpdateCloseMessage, Properties.Resources.Update, MessageBoxButton.OK, MessageBoxImage.Information);
                        Process.Start(filePath);
                        System.Windows.Application.Current.Shutdown();
                    }
                }
                else
                {
                    if (cts.IsCancellationRequested == false)
                    {
                        MessageBox.Show(Properties.Resources.ErrorDownloadingUdateMessage + "\n" + "https://www.product.example/update", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        VisitWebSiteButton?.Command?.Execute(VisitWebSiteButton.CommandParameter);
                    }
                }
                filePath = null;
                downloadsFolder = null;
            }
            catch (Exception)
            {
                MessageBox.Show(Properties.Resources.ErrorDownloadingUdateMessage + "\n" + "https://www.product.example/update", Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
		}

		private async Task DownloadFileFromUrl(string url, string path, Action<long> reportProgress)
		{
			using (var client = new HttpClient())
			{
				// ResponseHeadersRead returns once headers arrive, so the body is streamed in
				// chunks rather than buffered whole.
				using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var contentStream = await response.Content.ReadAsStreamAsync())
						{
							using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
							{
								long totalBytesRead = 0;
								var buffer = new byte[81920];
								int bytesRead;

								// With a Content-Length the bar's range is the byte count, e.g.
								// Maximum 5242880 for a 5242880-byte file; without it the bar
								// turns indeterminate and ReportProgress leaves it untouched.
								if (response.Content.Headers.ContentLength.HasValue)
                                {
									ProgressbarDownloadUpdate.Minimum = 0;
									ProgressbarDownloadUpdate.Maximum = response.Content.Headers.ContentLength.Value;
                                }
                                else
                                {
									ProgressbarDownloadUpdate.IsIndeterminate = true; //start an indeterminate progress bar...
								}

								// Cancellation is checked before each 81920-byte read, so a cancel
								// stops after the current chunk and the file is left partial; a
								// read of 0 marks end of stream.
								while (!cts.Token.IsCancellationRequested
									&& (bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
								{
									await fileStream.WriteAsync(buffer, 0, bytesRead);
									totalBytesRead += bytesRead;
									reportProgress(totalBytesRead);
								}
							}
						}
					}
					else
					{
						// A non-success status throws HttpRequestException here, which reaches the
						// outer catch in DownloadButton_Click and shows the error message.
						response.EnsureSuccessStatusCode();
					}
				}
			}
		}

		void ReportProgress(long bytesReceived)
		{
			try
			{
                if (!ProgressbarDownloadUpdate.IsIndeterminate)
                {
					ProgressbarDownloadUpdate.Value = bytesReceived;
				}
			}
            catch (Exception) { }

		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Signals the copy loop to stop; DownloadButton_Click then sees the request and
				// deletes the partial file instead of launching it.
				cts.Cancel();
				DialogHost.CloseDialogCommand?.Execute(false, null);
			}
			catch (Exception) { }
		}

	}
}
