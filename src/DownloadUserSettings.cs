namespace aTubeCatcher
{
    /// <summary>
    /// What the user asked for with one new download: the link or file, where to save it and how
    /// to treat it. A struct, so that a default value can stand as an optional parameter.
    /// </summary>
    public struct DownloadUserSettings
    {
        public string remoteUrl { get; set; }
        public string savePath { get; set; }
        public VideoConversionProfile encodingProfile { get; set; }
        public bool forceAutoSelectAndSilent { get; set; }
        public bool forceDeleteSourceFileAfterConversion { get; set; }
        public bool noCheckForLinkOnUI { get; set; }
        public bool seedAfter { get; set; }
        public long maxDownloadRate { get; set; }
        public long maxUploadRate { get; set; }
    }
}
