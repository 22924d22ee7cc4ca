/*
 * Records a stream to a local file with LibVLC and converts a finished recording through a
 * WebDownloader. Start builds the player on first use through initVLC, plays the selected source
 * URL with a file output option, and attaches player events that move status from starting to
 * recording, then to downloaded or error. TimeChanged stores the recorded time and stops the
 * player once an optional limit is reached. Stop goes to the conversion while encoding and
 * otherwise stops the player.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using aTubeCatcher.Properties;
using System;
using LibVLCSharp.Shared;

namespace aTubeCatcher;

internal class VLCDownloader : StatusTracker, IGenericDownloader
{
    private LibVLC libvlc;
    private MediaPlayer mediaPlayer;
    private WebDownloader converter;

    /// <summary>
    /// Chains to the parameterless constructor, then keeps the given MediaInfo as this item's
    /// description.
    /// </summary>
    public VLCDownloader(ref MediaInfo mediainfo) : this()
    {
        fileInfo = mediainfo;
    }

    public VLCDownloader()
    {
    }

    /// <summary>
    /// Converts the recording as WebDownloader.Encode does: a WebDownloader over this item's
    /// MediaInfo runs the conversion, and its status and progress are taken over here.
    /// </summary>
    public void Encode()
    {
        converter = new WebDownloader { fileInfo = fileInfo };
        // Only status, duration and position changes are copied from the converter; other
        // notifications are ignored.
        converter.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(status))
                status = converter.status;
            else if (e.PropertyName == nameof(durationInSeconds))
                durationInSeconds = converter.durationInSeconds;
            else if (e.PropertyName == nameof(currentTimePosition))
                currentTimePosition = converter.currentTimePosition;
        };
        converter.Encode();
    }

    public async Task Stop()
    {
        // While converting, the stop goes to the conversion, as WebDownloader.Stop does.
        if (status == mediaStatus.encoding && converter != null)
        {
            await converter.Stop();
            return;
        }
        // Stopping runs on a pool thread, so the caller does not wait for the player; the Stopped
        // handler then sets the final status.
        ThreadPool.QueueUserWorkItem(delegate
        {
            mediaPlayer?.Stop();
        });
    }

    public async Task Start()
    {
        if (fileInfo == null)
            return;
        if (fileInfo.fileURL == null)
            return;
        status = mediaStatus.starting;
        if ((libvlc == null) || (mediaPlayer == null))
            initVLC();
        // initVLC has set the error status when the player could not be made.
        if (mediaPlayer == null)
            return;
        Media media = new(libvlc, fileInfo.fileURL[fileInfo.selectedIndexFileURL].sourceUrl, FromType.FromLocation);
        // The sout chain writes the stream to localFilePath, and single quotes are escaped so they
        // do not end the dst value: a path O'Neil.ts becomes dst='O\'Neil.ts'.
        media.AddOption(@":sout=#file{dst='" + fileInfo.localFilePath.Replace(@"'", @"\'") + "'}");
        media.AddOption(@":sout-keep");
        mediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
        mediaPlayer.Playing += MediaPlayer_Playing;
        mediaPlayer.Stopped += MediaPlayer_Stopped;
        mediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
        mediaPlayer.Play(media);
    }

    private void MediaPlayer_EncounteredError(object sender, EventArgs e)
    {
        status = mediaStatus.error;
    }

    private void MediaPlayer_Stopped(object sender, EventArgs e)
    {
        // An earlier error status is kept; otherwise the recording counts as complete with
        // progress 1.
        if (status != mediaStatus.error)
        {
            status = mediaStatus.downloaded;
            getPercent = 1;
        }
        // No progress bar on vlc
        isIndeterminateProgress = false;
    }

    private void MediaPlayer_Playing(object sender, EventArgs e)
    {
        // The recording length is unknown, so progress shows as indeterminate until Stopped clears
        // it.
        isIndeterminateProgress = true;
        status = mediaStatus.recording;
    }

    private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
    {
        recordedTimeMs = e.Time;

        // A limit of zero or less means no limit; with 60000, the first time at or past 60000 ms
        // queues a stop, off the player's own event thread.
        if ((fileInfo.maxLiveStreamRecordingTimeMs > 0) && (e.Time >= fileInfo.maxLiveStreamRecordingTimeMs))
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                mediaPlayer.Stop();
            });
        }
    }

    private void initVLC()
    {
        try
        {
            String[] vlcSettings = null;
            if (Settings.Default.UseProxyServer)
            {
                var proxy = (WebProxy)WebDownloader.GetProxy();
                // The proxy is used only with a host and a positive port, so host h and port 8080
                // give --http-proxy=h:8080.
                if ((proxy != null) && (proxy.Address.Port > 0) && (!string.IsNullOrEmpty(proxy.Address.Host)))
                {
                    vlcSettings = new[] { "--http-proxy=" + proxy.Address.Host + ":" + proxy.Address.Port.ToString() };
                }
            }
            // Loads the native libvlc libraries, which must happen before the LibVLC object is
            // created.
            Core.Initialize();
            libvlc = new LibVLC(vlcSettings);
            mediaPlayer = new MediaPlayer(libvlc);
        }
        catch (Exception)
        {
            // Failure leaves libvlc or mediaPlayer null, so Start ends there.
            status = mediaStatus.error;
        }
    }

    public void ClearTempFiles()
    {
        // A null path does nothing, and any error while deleting is swallowed.
        if (fileInfo.localFilePath != null)
        {
            try
            {
                if (File.Exists(fileInfo.localFilePath))
                {
                    File.Delete(fileInfo.localFilePath);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public string[] GetTempFiles()
    {
        return new[] { fileInfo.localFilePath };
    }
}
