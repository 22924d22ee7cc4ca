namespace aTubeCatcher
{
    /// <summary>
    /// Life cycle of one item in the downloads list. newDownload must stay 0: new downloaders never
    /// set a status, and the queue starts only items in this state.
    /// </summary>
    public enum mediaStatus
    {
        newDownload = 0,
        starting,
        downloading,
        downloaded,
        paused,
        stopping,
        stopped,
        scheduled,
        recording,
        encoding,
        encodingComplete,
        encodingCanceled,
        conversionFailed,
        error,
        copying,
        seeding,
        canceled,
        downloadFailed,
        mergingVideoAndAudioStreams,
        inserting_subtitles,
        switch_downloader
    }

    /// <summary>
    /// What a fetched resource turned out to be: plain media, an HLS playlist or a DASH manifest.
    /// </summary>
    public enum streamType
    {
        None,
        HLS,
        DASH
    }

    /// <summary>
    /// Which engine a MediaInfo is meant for.
    /// </summary>
    public enum Download_MediaType
    {
        WebDownload,
        Torrent
    }
}
