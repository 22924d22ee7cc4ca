/*
 * Keeps the list of previously fetched links (URL, date, title, local path) and lets the user
 * filter, copy, re-download or clear it. Load reads the history file through JsonCryptoHelper,
 * sorts it newest first into historyItems and attaches UserFilter to that collection's default
 * view. Typing into searchText restarts a one-second timer, and when it expires the view is
 * refreshed on the UI thread. The static writeNewItemToLinkHistoryFile adds new entries: it
 * rereads the file, drops any entry with the same URL, appends the new one and rewrites the file,
 * and it returns at once while the DisableLinksHistory setting is on.
 */
using aTubeCatcher.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace aTubeCatcher.ViewModels
{
    public struct LinkHistoryItem
    {
        public string url { get; set; }
        public DateTime date { get; set; }
        public string title { get; set; }
        public string localPath { get; set; }
    }

    class LinkHistoryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Read once, when the type is first used, so a later change to the setting does not change
        /// the file name this class uses.
        /// </summary>
        private static string fileHistoryName = Settings.Default.HistoryDefaultFileName;
        public event PropertyChangedEventHandler PropertyChanged;

        private FileSystemWatcher fsw;
        private System.Timers.Timer searchUpdateTimer;

        /// <summary>
        /// Returns a delegate for MutateVerbose that reads PropertyChanged at call time, so
        /// handlers added after construction are still raised.
        /// </summary>
        private System.Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return (args) => PropertyChanged?.Invoke(this, args);
        }

        private ObservableCollection<LinkHistoryItem> _historyItems;
        public ObservableCollection<LinkHistoryItem> historyItems
        {
            get { return _historyItems; }
            set
            {
                // A new collection changes whether clearHistory can run, so the button state is
                // refreshed whenever the instance is replaced.
                if (this.MutateVerbose(ref _historyItems, value, RaisePropertyChanged()))
                {
                    clearHistory?.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand clearHistory { get; set; }
        public RelayCommand CopyUrlTtoClipboard { get; set; }

        private bool _disableLinksHisttory = Settings.Default.DisableLinksHistory;
        public bool disableLinksHisttory
        {
            get { return _disableLinksHisttory; }
            set
            {
                // The field holds the new value before it is persisted; if saving the settings
                // throws, the field keeps that value. writeNewItemToLinkHistoryFile reads
                // Settings.Default directly, so it sees the change once the setting is assigned.
                if (this.MutateVerbose(ref _disableLinksHisttory, value, RaisePropertyChanged()))
                {
                    try
                    {
                        Settings.Default.DisableLinksHistory = value;
                        Settings.Default.Save();
                        return;
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        private string _searchText;
        public string searchText
        {
            get { return _searchText; }
            set
            {
                if (this.MutateVerbose(ref _searchText, value, RaisePropertyChanged()))
                {
                    setSearchUpdateTimer();
                }
            }
        }

        public RelayCommand downloadAgain { get; set; }

        public LinkHistoryViewModel()
        {
            // Closes the hosting dialog with the item's URL as its result; a parameter that is not
            // a LinkHistoryItem makes the cast throw, and the command then does nothing.
            downloadAgain = new RelayCommand(x =>
            {
                try
                {
                    LinkHistoryItem item = (LinkHistoryItem)x;
                    MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(item.url, null);
                }
                catch (Exception ex)
                {
                }
            }, x => x != null);

            CopyUrlTtoClipboard = new RelayCommand(x =>
            {
                try
                {
                    LinkHistoryItem item = (LinkHistoryItem)x;
                    Clipboard.SetText(item.url);
                    System.Windows.MessageBox.Show(Properties.Resources.UrlCopiedToClipBoard + "\n\r\n\r" + item.url);
                }
                catch (Exception ex)
                {
                }
            }, x => x != null);

            // Empties the in-memory list first and then removes the file, so a later Load starts
            // from an empty list.
            clearHistory = new RelayCommand(x =>
            {
                string file = getLinkHistoryfilePath();
                historyItems.Clear();

                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }, x => historyItems?.Count > 0);
        }

        /// <summary>
        /// Debounce: every change of searchText stops and restarts one shared one-shot 1000 ms
        /// timer, so the filter runs once, one second after the last keystroke. The timer is
        /// created on the first edit.
        /// </summary>
        private void setSearchUpdateTimer()
        {
            try
            {

                if (this.searchUpdateTimer == null)
                {
                    this.searchUpdateTimer = new System.Timers.Timer(1000);
                    this.searchUpdateTimer.Elapsed += SearchUpdateTimer_Elapsed;
                    this.searchUpdateTimer.AutoReset = false;
                }
                searchUpdateTimer.Stop();
                searchUpdateTimer.Start();
            }
            catch (Exception ex)
            {
            }
        }

        private void SearchUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            reloadHistoryListFilter();
        }

        private void reloadHistoryListFilter()
        {
            // Elapsed fires on a thread-pool thread, so the view refresh is posted to the UI
            // dispatcher; nothing happens when no Application is running.
            Application.Current?.Dispatcher?.InvokeAsync(new Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // GetDefaultView returns the same view for the same collection instance, so this
                // refresh uses the filter Load set on the current historyItems.
                var view = CollectionViewSource.GetDefaultView(historyItems);
                view.Refresh();
                Mouse.OverrideCursor = null;
            }));
        }

        /// <summary>
        /// Case-insensitive substring match against the title, the URL or the date's default string
        /// form, and an empty search keeps every item. For example, searchText "cat" keeps an item
        /// whose URL contains "Cat". An item whose title or URL is null throws, and the catch hides
        /// that item.
        /// </summary>
        private bool UserFilter(object item)
        {
            try
            {
                if (String.IsNullOrEmpty(searchText))
                {
                    return true;
                }
                else
                {
                    return ((((LinkHistoryItem)item).title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) || ((((LinkHistoryItem)item).url.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) || ((LinkHistoryItem)item).date.ToString().IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0));
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        public async Task Load()
        {
            String file = getLinkHistoryfilePath();

            if (File.Exists(file))
            {
                try
                {
                    // This assignment and the next one each raise PropertyChanged; the second
                    // swaps in a new collection ordered by date, newest first.
                    historyItems = await JsonCryptoHelper.DecryptAndDeserializeFromFileAsync<ObservableCollection<LinkHistoryItem>>(file);

                    if (historyItems != null)
                    {
                        historyItems = new ObservableCollection<LinkHistoryItem>(historyItems.OrderByDescending(x => x.date));
                    }

                    if (fsw == null)
                    {
                        fsw = new FileSystemWatcher(Path.GetDirectoryName(file), fileHistoryName);
                        fsw.Changed += Fsw_Changed;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // A missing file, a failed decryption or a null result all end here, so historyItems
            // is never null after Load.
            if (historyItems == null)
            {
                historyItems = new ObservableCollection<LinkHistoryItem>();
            }

            // The filter belongs to this collection's view; replacing historyItems later gives a
            // new default view without UserFilter.
            var view = CollectionViewSource.GetDefaultView(historyItems);
            if (view != null)
            {
                view.Filter = UserFilter;
            }
        }

        private void Fsw_Changed(object sender, FileSystemEventArgs e)
        {
        }

        /// <summary>
        /// Keeps URLs unique: it removes the first entry with an equal URL (ordinal comparison) and
        /// appends the new one at the end. The break is required because removing inside foreach
        /// would make the next iteration throw.
        /// </summary>
        private void InsertItem(LinkHistoryItem LinkItem)
        {
            foreach (LinkHistoryItem item in historyItems)
            {
                if (string.Equals(item.url, LinkItem.url))
                {
                    historyItems.Remove(item);
                    break;
                }
            }
            historyItems.Add(LinkItem);
        }

        /// <summary>
        /// Writes historyItems as JSON with Newtonsoft, replacing any existing file; failures are
        /// swallowed.
        /// </summary>
        private void Save()
        {
            try
            {
                string file = getLinkHistoryfilePath();

                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(historyItems);
                File.WriteAllText(file, json);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Parsing and sorting run on a thread-pool thread. Null or empty input, invalid JSON, or
        /// JSON that deserializes to null all yield an empty collection instead of an exception.
        /// </summary>
        private static async Task<ObservableCollection<LinkHistoryItem>> DeserializeAndSortAsync(String data)
        {
            return await Task.Run(() =>
            {
                if ((!string.IsNullOrEmpty(data)))
                {
                    try
                    {
                        return new ObservableCollection<LinkHistoryItem>(JsonConvert.DeserializeObject<ObservableCollection<LinkHistoryItem>>(data).OrderByDescending(x => x.date));
                    }
                    catch (Exception ex)
                    {
                    }
                }
                return new ObservableCollection<LinkHistoryItem>();
            });
        }

        private static async Task<ObservableCollection<LinkHistoryItem>> parseJsonString(string data)
        {
            try
            {
                return await DeserializeAndSortAsync(data);
            }
            catch (Exception ex)
            {
                return new ObservableCollection<LinkHistoryItem>();
            }
        }

        private static String getLinkHistoryfilePath()
        {
            return Path.Combine(StorageManager.getAppDataFolder(), fileHistoryName);
        }

        /// <summary>
        /// Works on the file, not on a loaded view model, so an open history list shows the new
        /// item only after Load runs again.
        /// </summary>
        internal static async Task writeNewItemToLinkHistoryFile(LinkHistoryItem item)
        {
            if (Settings.Default.DisableLinksHistory)
            {
                return;
            }
            var file = getLinkHistoryfilePath();
            ObservableCollection<LinkHistoryItem> hist = null;
            if (File.Exists(file))
            {
                try
                {
                    // Any failure while reading or decrypting is caught with hist still null, and
                    // the file is then rewritten holding only the new item.
                    hist = await JsonCryptoHelper.DecryptAndDeserializeFromFileAsync<ObservableCollection<LinkHistoryItem>>(file);
                    if (hist != null)
                    {
                        hist = new ObservableCollection<LinkHistoryItem>(hist.OrderByDescending(x => x.date));
                    }
                    foreach (var i in hist)
                    {
                        // Removing the same-URL entry keeps each URL once; the new item goes at
                        // the end, and Load sorts by date when it reads the file.
                        if (i.url == item.url)
                        {
                            hist.Remove(i);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            if (hist == null)
            {
                hist = new ObservableCollection<LinkHistoryItem>();
            }
            hist.Add(item);
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            await JsonCryptoHelper.SerializeAndEncryptToFileAsync(hist, file);
        }
    }
}
