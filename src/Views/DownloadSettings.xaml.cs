/*
 * Edits the settings of one download in a dialog bound to itself. The constructor checks the
 * concrete downloader type and sets one of isHttpDownload, isVlcDownload or isTorrentDownload. It
 * copies that downloader's current limits into bindable properties, then builds the XAML.
 * OkButton_Click writes the edited values back to the same downloader and closes the hosting
 * dialog. The notifying setters pass their field and the RaisePropertyChanged callback to
 * MutateVerbose. The profile list, the selected profile, enablePostConvert and noRecordLimit sit
 * in static fields, so every instance shares them and they carry over from one dialog to the next.
 */
using MaterialDesignThemes.Wpf;
using MonoTorrent.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace aTubeCatcher.Views
{
	/// <summary>
	/// Interaction logic for DownloadSettings.xaml
	/// </summary>
	public partial class DownloadSettings : UserControl, INotifyPropertyChanged
	{

		/// <summary>
		/// Only the reference matching the constructor's branch is assigned (httpDownloader for web
		/// downloads); OkButton_Click tests them in turn to choose what to write back.
		/// </summary>
		IGenericDownloader downloader;
		TorrentDownloader torrentDownloader;
		VLCDownloader vlcDownloader;

		public int maxTorrentUserConnections
		{
			get => _maxTorrentUserConnections;
			set => this.MutateVerbose(ref _maxTorrentUserConnections, value, RaisePropertyChanged());
		}
		public long downloadSpeedLimit
		{
			get => _downloadSpeedLimit;
			set => this.MutateVerbose(ref _downloadSpeedLimit, value, RaisePropertyChanged());
		}
		public long uploadSpeedLimit
		{
			get => _uploadSpeedLimit;
			set => this.MutateVerbose(ref _uploadSpeedLimit, value, RaisePropertyChanged());
		}
		public bool enableTorrentSpeedLimit
		{
			get => _enableTorrentSpeedLimit;
			set => this.MutateVerbose(ref _enableTorrentSpeedLimit, value, RaisePropertyChanged());
		}
		/// <summary>
		/// Plain auto-property with no change notification; the constructor sets it before
		/// InitializeComponent, so the binding reads the right initial value.
		/// </summary>
		public bool seedAfterDownload
		{
			get; set;
		}
		public DateTime maxRecordingTime
		{
			get => _maxRecordingTime;
			set => this.MutateVerbose(ref _maxRecordingTime, value, RaisePropertyChanged());
		}
		public bool noRecordLimit
		{
			get => _noRecordLimit;
			set => this.MutateVerbose(ref _noRecordLimit, value, RaisePropertyChanged());
		}
		/// <summary>
		/// These flags raise no change notification; they are fixed in the constructor before the
		/// XAML is built.
		/// </summary>
		public bool isHttpDownload
		{
			get; set;
		}
		public bool isVlcDownload
		{
			get; set;
		}
		public bool isTorrentDownload
		{
			get; set;
		}
		/// <summary>
		/// Counted in units of 1048576 bytes per second; it stays 1 when the web downloader has no
		/// limit.
		/// </summary>
		double _httpMaxDownloadSpeed = 1;
		public double httpMaxDownloadSpeed
		{
			get => _httpMaxDownloadSpeed;
			set => this.MutateVerbose(ref _httpMaxDownloadSpeed, value, RaisePropertyChanged());
		}
		public bool httpLimitSpeed
		{
			get => _httpLimitSpeed;
			set => this.MutateVerbose(ref _httpLimitSpeed, value, RaisePropertyChanged());
		}

		int _maxTorrentUserConnections;
		long _downloadSpeedLimit;
		long _uploadSpeedLimit;
		bool _enableTorrentSpeedLimit;
		DateTime _maxRecordingTime;
		/// <summary>
		/// Static, so the value is shared by all instances and persists between dialogs.
		/// </summary>
		static bool _noRecordLimit;
		bool _httpLimitSpeed;
		WebDownloader? httpDownloader;

		public DownloadSettings(IGenericDownloader downloader)
		{
			// The control is its own DataContext, set before InitializeComponent so bindings
			// resolve against these properties.
			DataContext = this;
			this.downloader = downloader;

			if (downloader is WebDownloader)
			{
				isHttpDownload = true;
				httpDownloader = (WebDownloader)downloader;
				// The running configuration's limit takes precedence; the item's stored speedLimit
				// is read only when no configuration exists.
				long maximumBytesPerSecond = httpDownloader.downloaderConfiguration?.MaximumBytesPerSecond ?? httpDownloader.fileInfo.speedLimit;
				// Zero and long.MaxValue both count as unlimited. Example: 3145728 bytes/s gives
				// 3145728 / 1048576 = 3.0 and switches the limit on.
				if(maximumBytesPerSecond < long.MaxValue && maximumBytesPerSecond > 0)
				{
					httpMaxDownloadSpeed = maximumBytesPerSecond / 1048576.0;
					httpLimitSpeed = true;
				}
				else
				{
					httpLimitSpeed = false;
				}

				try
				{

					// Loaded once and kept in the static field for later dialogs.
					if(_videoConversionProfiles == null)
					{
						_videoConversionProfiles = VideoConverter.loadConversionProfilesXml("");
					}
					enablePostConvert = httpDownloader.fileInfo.outputProfile != null;
					if (enablePostConvert)
					{
						foreach(VideoConversionProfile profile in _videoConversionProfiles)
						{
							if (profile.profileName.Equals(httpDownloader.fileInfo.outputProfile.profileName))
							{
								_selectedVideoConversionProfile = profile;
								break;
							}
						}
					}
					
					// Fallback order is the item's profile matched by name, then the first name
					// containing MKV, then the first entry. Because the field is static, a
					// selection left by an earlier dialog is kept instead. An empty list makes the
					// last step throw, and the catch leaves the selection as it was.
					if(_selectedVideoConversionProfile == null)
					{
						_selectedVideoConversionProfile = _videoConversionProfiles.FirstOrDefault(x => x.profileName.IndexOf("MKV") >= 0);
					}

					if(_selectedVideoConversionProfile == null)
					{
						_selectedVideoConversionProfile = _videoConversionProfiles[0];
					}

				}catch (Exception) {
					
				}

			}
			else if (downloader is VLCDownloader)
			{
				isVlcDownload= true;

				try
				{
					vlcDownloader = (VLCDownloader)downloader;

					// A stored limit of 0 ms means recording has no time limit.
					noRecordLimit = vlcDownloader.fileInfo.maxLiveStreamRecordingTimeMs == 0;
					if (!noRecordLimit)
					{
						// The duration becomes a DateTime counted from the first day of year 1, so
						// a time picker can show it; 5400000 ms becomes 01:30:00.
						_maxRecordingTime = new DateTime(TimeSpan.FromMilliseconds(vlcDownloader.fileInfo.maxLiveStreamRecordingTimeMs).Ticks);
					}
				}
				catch (Exception) { }
			}
			else if (downloader is TorrentDownloader)
			{
				isTorrentDownload = true;

				try
				{
					torrentDownloader = (TorrentDownloader)downloader;
					seedAfterDownload = torrentDownloader.seedAfterDownload;
					// MonoTorrent rates are integer-divided by 125000 into the dialog's unit, e.g.
					// 250000 becomes 2 and any remainder is dropped; zero or negative reads as 0,
					// meaning no limit.
					uploadSpeedLimit = torrentDownloader.manager.Settings.MaximumUploadRate > 0 ? torrentDownloader.manager.Settings.MaximumUploadRate / 125000 : 0;
					downloadSpeedLimit = torrentDownloader.manager.Settings.MaximumDownloadRate > 0 ? torrentDownloader.manager.Settings.MaximumDownloadRate / 125000 : 0;
					// The single switch is on if either direction has a limit.
					enableTorrentSpeedLimit = downloadSpeedLimit > 0 || uploadSpeedLimit > 0;
					maxTorrentUserConnections = torrentDownloader.manager.Settings.MaximumConnections;
				}
				catch (Exception) { }
			}

			InitializeComponent();
		}

		static List<VideoConversionProfile> _videoConversionProfiles;
		public List<VideoConversionProfile> videoConversionProfiles
		{
			get => DownloadSettings._videoConversionProfiles;
			set { this.MutateVerbose(ref _videoConversionProfiles, value, RaisePropertyChanged()); }
		}

		static VideoConversionProfile _selectedVideoConversionProfile;
		public VideoConversionProfile selectedVideoConversionProfile
		{
			get => DownloadSettings._selectedVideoConversionProfile;
			set => this.MutateVerbose(ref _selectedVideoConversionProfile, value, RaisePropertyChanged());
		}

		static bool _enablePostConvert;
		public bool enablePostConvert
		{
			get => _enablePostConvert;
			set => this.MutateVerbose(ref _enablePostConvert, value, RaisePropertyChanged());
		}


		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if(httpDownloader != null)
				{
					// The item's own limit is what the downloader applies at its next start; the
					// running configuration, if there is one, takes it at once.
					if (httpLimitSpeed)
					{
						httpDownloader.fileInfo.speedLimit = (long)(httpMaxDownloadSpeed * 1048576.0);
					}
					else
					{
						httpDownloader.fileInfo.speedLimit = 0;
					}
					if (httpDownloader.downloaderConfiguration != null)
						httpDownloader.downloaderConfiguration.MaximumBytesPerSecond = httpDownloader.fileInfo.speedLimit;
					if (enablePostConvert) { 
						httpDownloader.fileInfo.outputProfile = selectedVideoConversionProfile;
					}
					else if (!enablePostConvert)
					{
						httpDownloader.fileInfo.outputProfile = null;
					}
				}else if(vlcDownloader != null)
				{
					setLiveStreamRecordingTime();
				}else if(torrentDownloader != null) {
					torrentDownloader.seedAfterDownload = seedAfterDownload;
					if (torrentDownloader.manager != null) {
						// The update runs on a pool thread and is not awaited, so the dialog
						// closes before MonoTorrent applies it. The builder starts from the
						// current settings, so other settings keep their values. Rates are
						// multiplied back by 125000, and turning the switch off writes 0 to both.
						Task.Run(async () =>
						{
							await torrentDownloader.manager.UpdateSettingsAsync(new TorrentSettingsBuilder(torrentDownloader.manager.Settings)
							{
								MaximumConnections = maxTorrentUserConnections,
								MaximumDownloadRate = enableTorrentSpeedLimit ? (int)(downloadSpeedLimit * 125000) : 0,
								MaximumUploadRate = enableTorrentSpeedLimit ? (int)(uploadSpeedLimit * 125000) : 0
							}.ToSettings()).ConfigureAwait(false);
						});
					}
					
				}
			}
			catch (Exception) { }

			// Executed after the try block, so the dialog closes whether or not the write-back
			// threw.
			DialogHost.CloseDialogCommand?.Execute(null, null);
		}

		void setLiveStreamRecordingTime() {

			if(vlcDownloader != null)
			{
				try
				{
					if (noRecordLimit) { 
						vlcDownloader.fileInfo.maxLiveStreamRecordingTimeMs = 0;
					}
					else
					{
						// Formatting as HH:mm:ss and parsing back keeps only the time of day, so
						// any whole days are dropped and the maximum is 23:59:59; 01:30:00 gives
						// 5400000 ms. A failure falls back to 0, which means no limit.
						vlcDownloader.fileInfo.maxLiveStreamRecordingTimeMs = (long)TimeSpan.Parse(maxRecordingTime.ToString("HH:mm:ss")).TotalMilliseconds;
					}
				}
				catch (Exception)
				{
					vlcDownloader.fileInfo.maxLiveStreamRecordingTimeMs = 0;
				}
			}

		}

		#region PropertyChanged event definition
		public event PropertyChangedEventHandler? PropertyChanged;
		#endregion
		/// <summary>
		/// Builds the callback MutateVerbose receives for raising PropertyChanged on this control.
		/// </summary>
		protected Action<PropertyChangedEventArgs> RaisePropertyChanged() => args => PropertyChanged?.Invoke(this, args);


	}
}
