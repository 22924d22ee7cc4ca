/*
 * Provides a WPF control for editing video conversion profiles, which are stored as XML files, and
 * for trying a profile out on a sample file. The control is its own DataContext, so the combo
 * boxes, check boxes and text fields bind directly to the properties declared below. Choosing a
 * profile in the combo box runs loadProfileValues, which copies each XML parameter into a bound
 * property. encodeProfileXml does the reverse, building a Template document from the fields, and
 * both Save and the test run use it. The Import and Delete commands change the files in the
 * app-data profiles folder and then rebuild profileList from the static
 * VideoConverter.conversionProfiles.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Path = System.IO.Path;

namespace aTubeCatcher.Views
{
    /// <summary>
    /// Logica di interazione per ProfileEditor.xaml
    /// </summary>
    public partial class ProfileEditor : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by the Run and Stop test commands: Run is enabled only while this is false and
        /// Stop only while it is true. It is set when a test starts, and it is cleared either by
        /// the converter's FFMpegExited handler or by Stop.
        /// </summary>
        bool isRunnigTest = false;

        /// <summary>
        /// The converter of the running test, kept so Stop test can end its run.
        /// </summary>
        VideoConverter testEncoder;

        /// <summary>
        /// Returns a fresh delegate that raises PropertyChanged with whatever args it is given.
        /// Every property setter below passes this delegate to MutateVerbose. The null-conditional
        /// invoke means nothing happens when no binding has subscribed yet.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
        /// <summary>
        /// WPF bindings subscribe to this event because the constructor sets DataContext to this
        /// control.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        ////////////////////////////

        private void LoadConversionProfiles()
        {
            // The next line copies VideoConverter.conversionProfiles right after this call, so the
            // editor's list shows whatever this load leaves there. ReloadProfiles sets that static
            // list to null before calling here.
            VideoConverter.loadConversionProfilesXml("");
            // The ObservableCollection is built from the items of the static list, so adding a
            // blank profile in clearProfileValues grows only this collection. Assigning it through
            // the property raises PropertyChanged, which makes the profiles combo box rebind.
            profileList = new ObservableCollection<VideoConversionProfile>(VideoConverter.conversionProfiles);
        }

        // Constructors

        public ProfileEditor()
        {
            // This is set before InitializeComponent, so the XAML bindings resolve against this
            // control's own properties from the start.
            DataContext = this;

            // Profiles are loaded before InitializeComponent, so profileList already holds data
            // when the bindings first read it.
            LoadConversionProfiles();


            // Save is enabled only when profileFileName is neither null nor empty, because that
            // name becomes the saved file's name. Executing it goes to encodeProfileValues, which
            // asks for confirmation before it writes anything.
            this.SaveProfile = new RelayCommand(objectstate =>
            {
                // Call the SaveProfile
                encodeProfileValues();
            },
            state => !(string.IsNullOrEmpty(profileFileName) && string.IsNullOrEmpty(profileFileName)));

            // Always enabled. It adds a blank profile to the list and selects it.
            this.NewProfile = new RelayCommand(objectstate =>
            {
                // Call the NewProfile
                clearProfileValues();
            },
            state => true);

            // Always enabled. The import method shows its own message for an invalid file and for
            // any failure.
            this.ImportProfile = new RelayCommand(objectstate =>
            {
                // Call the ImportProfile
                RunImportProfile();
            },
            state => true);

            // Always enabled. RunExportProfile catches its own exceptions and reports them with a
            // warning box.
            this.ExportProfile = new RelayCommand(objectstate =>
            {
                // Call the ExportProfile
                RunExportProfile();
            },
            state => true);

            // Delete is enabled only for a selected profile whose file exists and lies directly in
            // the app-data profiles folder. The folder check compares lowercased paths with any
            // trailing separator removed. For example, "C:\Data\Profiles\" and "c:\data\profiles"
            // match, while a profile loaded from any other folder keeps Delete disabled.
            this.DeleteProfile = new RelayCommand(objectstate =>
            {
                // Call the DeleteProfile
                RunDeleteProfile();
            },
            state => (selectedConversionProfile != null) &&
                     !string.IsNullOrEmpty(selectedConversionProfile.profilePath) &&
                     File.Exists(selectedConversionProfile.profilePath) &&
                     Path.GetDirectoryName(selectedConversionProfile.profilePath).ToLower().TrimEnd(Path.DirectorySeparatorChar)
                     .Equals(StorageManager.getAppDataProfilesFolder().ToLower().TrimEnd(Path.DirectorySeparatorChar))
                     );

            // Needs an existing input file, a chosen output path and no test already marked as
            // running. Executing it converts the input to the output with the profile as it stands
            // in the fields; the flag, which swaps which of Run and Stop is enabled, is cleared
            // when the run ends.
            this.RunProfileTest = new RelayCommand(objectstate =>
            {
                // Call the RunProfileTest
                isRunnigTest = true;
                // The test profile has an empty path, and its XML is replaced by the current field
                // values. The test therefore runs the edits as they stand, even if they have not
                // been saved.
                VideoConversionProfile testProfile = new VideoConversionProfile("");
                testProfile.profileXml = encodeProfileXml();
                // A new converter is created for each run and kept in testEncoder, so
                // StopProfileTest can cancel this particular run.
                testEncoder = new VideoConverter();
                testEncoder.FFmpegProgress += progress => { };
                // When ffmpeg exits, the flag is cleared and RaiseCanExecuteChanged is queued
                // through the control's Dispatcher. That queuing makes WPF re-query the commands
                // on the UI thread, which turns Run back on.
                testEncoder.FFMpegExited += () => { isRunnigTest = false; Dispatcher.InvokeAsync(() => { RunProfileTest.RaiseCanExecuteChanged(); }); };
                // The discard means the returned value is neither awaited nor inspected, so the
                // command returns at once. The end of the run is seen only through the
                // FFMpegExited handler above.
                _ = testEncoder.convertVideo(testInputFile, testOutputFile, testProfile);
            },
            state => !String.IsNullOrEmpty(testInputFile) &&
                     File.Exists(testInputFile) &&
                     !String.IsNullOrEmpty(testOutputFile) &&
                     !isRunnigTest);

            // Ends the test run and clears the flag, which enables Run again.
            this.StopProfileTest = new RelayCommand(objectstate =>
            {
                // Call the StopProfileTest
                testEncoder.CancelEncoding();
                // The flag is cleared here straight after the cancel request, so Run becomes
                // available without waiting for the exit event. The FFMpegExited handler clears it
                // again when the process actually ends.
                isRunnigTest = false;
            },
            state => isRunnigTest);

            // The commands are created before this call, so the XAML command bindings find them.
            // The lists are assigned afterwards, and each assignment raises PropertyChanged so the
            // bound combo boxes pick them up.
            InitializeComponent();

            // Upper-case output extensions. The chosen one names the test output file and is
            // written into the profile's Format node.
            fileExtensionList = new[] { "MP4", "WEBM", "AVI", "MKV", "MPG", "3G2", "3GP", "WMV", "FLV", "GIF", "PSP", "MOV", "MP3", "MP2", "M4A", "M4V", "WMA", "WAV", "VOB", "OGG", "FLAC" };

            // The first entry is the localized None text. encodeProfileXml stores it as the
            // literal "None", and loadProfileValues maps a default stored value back to it. Every
            // other entry is stored exactly as shown.
            videoSynchronizationList = new[] { Properties.Resources.None, "0", "1", "2", "drop", "-1", "passthrough" };

            // The first entry is the localized Auto text, which is saved as the literal "Auto".
            // Any other choice is written unchanged into FileSettings/FileFormat.
            fileFormatList = new[] { Properties.Resources.Auto, "mp4", "mkv", "mov", "avi", "flv", "wmv", "webm", "mp3", "ogg", "wav", "aac", "ac3", "m4a", "3gp", "mxf", "mpg", "ts", "vob", "gif", "m3u8", "hls", "rtmp", "rtsp", "mms", "flac", "matroska", "yuv", "hevc", "vc1", "xvid", "mov", "dv", "aiff", "caf", "dts", "eac3", "opus", "pcm_s16le", "pcm_s24le", "s16be", "s24be", "u16le", "u24le", "vcd", "svcd", "dvd", "bluray", "asf", "f4v", "mts", "m2ts", "r3d", "dpx", "tiff", "jpg", "png", "bmp", "ppm", "avi", "mp2", "mpeg", "mpe", "rm", "swf", "j2k", "wma", "mp1", "adt", "adts", "psp", "w64", "ast", "gxf", "mxf_opatom" };

            // The first entry is the localized Auto text. The numeric strings are written into
            // AudioSettings/Sampling as they are and are never parsed here.
            audioSampleRateList = new[] { Properties.Resources.Auto, "8000", "11025", "16000", "22050", "24000", "32000", "44100", "48000", "88200", "96000", "176400", "192000", "352800", "384000", "768000" };

            // encodeProfileXml compares this choice with None case-insensitively. Both "None" and
            // the localized text therefore save as "None".
            specificTargetList = new[] { Properties.Resources.None, "vcd", "svcd", "dvd", "dv", "dv50", "pal-vcd", "ntsc-vcd", "pal-svcd", "ntsc-svcd", "pal-dvd", "ntsc-dvd", "pal-dv", "ntsc-dv", "film-dvd", "film-svcd", "film-vcd", "custom" };

            // Like the video list, the localized None maps to "None" on save. The numbers are kept
            // as text and are never interpreted in this control.
            audioSynchronizationList = new[] { Properties.Resources.None, "1", "2", "10", "30", "50", "100", "0" };

            // The first entry is the localized Auto text. Other entries are written into
            // AudioSettings/Header_Tag unchanged.
            audioTagList = new[] { Properties.Resources.Auto, "MP3", "AAC", "AC3", "EAC3", "DTS", "FLAC", "ALAC", "PCM", "WMA", "WAV", "OGG", "M4A", "Opus", "AMR", "AIFF", "APE", "MPEG", "RA", "WV", "TTA", "MP2", "VORBIS", "GSM", "ADPCM", "Speex", "DSD", "Atrac", "QCELP", "DSS", "AU", "VOX", "MPA", "MLP", "THD", "CAF", "XA", "SWA", "BRSTM", "BCSTM", "AST", "SS2", "MIDI", "VOC", "8SVX", "VGM", "SPC" };

            // These are ffmpeg encoder names, which are written as they are into
            // VideoSettings/Codec. Only the leading localized Auto entry is translated, and it is
            // saved as "Auto".
            videoCodecList = new[] {
                Properties.Resources.Auto,
                // H264 and H265 codecs
                "libx264",         // H264 encoder
                "libx265",         // H265 encoder
                "libvpx",
                "libvpx-vp9",      // VP9 encoder used by WebM
                                   // Other codecs
                "mpeg4",
                "libtheora",
                "libxvid",         // For the Xvid AVI codec
                                   // Specialized codecs for video streaming
                "h264_nvenc",      // H264 for nvidia video cards
                "hevc_nvenc",      // H265 for nvidia video cards
                "h264_qsv",        // H264 for intel video cards
                "hevc_qsv",        // H265 for intel video cards
                "h264_amf",        // H264 for AMD video cards
                "hevc_amf",        // H265 for AMD video cards
                                   // Editing and intermediate encodes
                "prores",
                "dnxhd",
                "dnxhr",
                                   // Legacy and rare encoders
                "h263",
                "h263p",
                "h263i",
                "libopenjpeg",
                "libschroedinger",
                                   // Newest codecs
                "libaom-av1",
                                   // More uncommon codecs

                "mpeg2video",
                "libkvazaar",
                "vc1",
                "wmv1",
                "wmv2",
                "rv10",
                "rv20",
                "msmpeg4v2",
                "msmpeg4v3",
                "libsvtav1",
                "flv",
                "huffyuv",
                "utvideo",
                "vp3",
                "cinepak",
                "indeo3",
                "indeo5",
                "qtrle",
                "zmbv",
                "tscc",
                "v210",
                "v308",
                "v408",
                "v410",
                "r10k",
                "r210",
                "ffv1",
                "snow",
            };

            // These are ffmpeg audio encoder names, which go into AudioSettings/Codec unchanged.
            // The first entry, Auto, is saved as "Auto".
            audioCodecList = new[] {
                Properties.Resources.Auto,

                "aac",
                "libmp3lame",
                "ac3",
                "eac3",
                "libvorbis",
                "libopus",
                "pcm_s16le",
                "pcm_s24le",
                "flac",
                "alac",
                "libfdk_aac",
                "mp2",
                "wmav2",
                "libspeex",
                "libshine",
                "opus",
                "wavpack",
                "libtwolame",
                "libgsm",
                "libgsm_ms"

            };

            // Width-by-height strings are stored as text in VideoSettings/Resolution. They are not
            // split or validated here.
            resolutionList = new[] { Properties.Resources.Auto, "256x144", "320x240", "426x240", "480x360", "640x360", "640x480", "720x480", "854x480",
                                            "1024x576", "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3200x1800",
                                            "3840x2160", "4096x2160", "5120x2880", "7680x4320", "8192x4320", "640x360", "960x540",
                                            "2048x1080", "1440x1080", "1280x1024", "2560x1600", "3440x1440", "3840x1600", "5120x2160", "640x400",
                                            "1920x1200", "2560x1080", "1280x720", "480x320", "1920x1440", "3840x2160", "2048x858", "3996x2160",
                                            "2880x1800", "640x480", "720x576", "352x240"
            };

            // Plain numbers with no unit are written unchanged into AudioSettings/BitRate. The
            // localized Auto is saved as "Auto".
            audioBitRateList = new[] { Properties.Resources.Auto, "64", "96", "128", "160", "192", "224", "256", "320", "384", "448", "512", "640", "768", "1024" };

            // Values are written unchanged into VideoSettings/VideoBitRate and are never parsed in
            // this control.
            videoBitRateList = new[] { Properties.Resources.Auto, "128", "256", "512", "768", "1000", "1500", "2000", "3000", "4000", "5000", "6000", "8000", "10000", "12000", "15000", "20000", "25000", "30000", "35000", "40000", "50000", "100000", "150000", "200000", "400000", "800000", "1000000", "2000000", "4000000", "10000000" };

            // The first entry is the localized Auto text, followed by channel counts one through
            // eight as strings.
            audioChannelsList = new[] { Properties.Resources.Auto, "1", "2", "3", "4", "5", "6", "7", "8" };

            // Fractional rates such as "29.97" are kept as text with a dot, and this control never
            // parses them as numbers.
            frameRateList = new[] { Properties.Resources.Auto, "15", "23.976", "24", "25", "29.97", "30", "48", "50", "59.94", "60", "72", "90", "120", "144", "240" };

            // Each entry is four characters long, and "RLE " keeps its trailing space so that it
            // stays four characters. The chosen tag goes into VideoSettings/Header_Tag.
            videoTagList = new[] {
                Properties.Resources.Auto,
                "H264", "XVID", "DIVX", "MP4V", "MJPG", "MPG2", "VP80", "VP90", "HEVC", "AVC1", "WMV1", "WMV2", "WMV3", "VC-1", "DVSD", "AV01", "THEO", "H263", "FFV1", "FLV1", "AVC3", "PROS", "DNXH", "MPEG", "MJP2", "HFYU", "IV50", "CVID", "DX50", "X264", "SVQ3", "TSCC", "YV12", "V210", "V308", "RLE ", "ZMBV", "WRAW", "H265", "MSS2", "M4S2", "MPG4", "3IV2", "BLZ0", "COL1", "X265", "PIM1", "I420", "NV12", "YUV2"
            };
            // Ratios are stored as the displayed text in VideoSettings/Aspect. The localized Auto
            // is saved as "Auto".
            aspectList = new[] { Properties.Resources.Auto, "1:1", "4:3", "3:2", "16:9", "21:9", "32:9", "2.39:1", "1.85:1", "4:1", "5:4", "16:10", "2:1", "2.35:1", "2.76:1", "18:9", "17:9", "2.21:1", "3:4", "9:16", "1.66:1", "5:3", "8:5", "14:9" };
        }
        /// <summary>
        /// Copies the selected profile's parameters into the bound properties, section by section.
        /// Values that isDefaultParamValue reports as default become the localized Auto or None
        /// entry. The whole body sits in a try whose catch swallows everything, so an exception
        /// partway leaves the earlier fields updated and the later ones holding their old values.
        /// </summary>
        private void loadProfileValues()
        {
            try
            {
                if (selectedConversionProfile != null)
                {
                    // A profile without XML leaves every field unchanged, including
                    // profileFileName.
                    if (selectedConversionProfile.profileXml == null)
                        return;

                    string s;

                    // Strips the folder and extension from the path. For example,
                    // ".../MyProfile.apf2" gives "MyProfile", which is the name Save and Export
                    // then use.
                    profileFileName = Path.GetFileNameWithoutExtension(selectedConversionProfile.profilePath);

                    // The flag is true only when the stored text is exactly "1". Any other text,
                    // such as "0", "true" or "", clears it.
                    removeVideo = selectedConversionProfile.getParameter("VideoSettings", "RemoveVideo").Equals("1");

                    mpeg4HighQuality = selectedConversionProfile.getParameter("VideoSettings", "MPEG4HQ").Equals("1");

                    s = selectedConversionProfile.getParameter("VideoSettings", "Codec");
                    // Any value isDefaultParamValue accepts shows as the localized Auto entry.
                    // Anything else is selected verbatim, even when it does not appear in
                    // videoCodecList.
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedVideoCodec = Properties.Resources.Auto;
                    else
                        selectedVideoCodec = s;

                    s = selectedConversionProfile.getParameter("VideoSettings", "Resolution");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedResolution = Properties.Resources.Auto;
                    else
                        selectedResolution = s;

                    // The filter is free text with no default mapping. encodeProfileXml leaves its
                    // node out when the text is empty.
                    s = selectedConversionProfile.getParameter("VideoSettings", "VideoFilter");
                    selectedVideoFilter = s;

                    // Also free text, with no default mapping. An empty value means no PixelFormat
                    // node is written on save.
                    s = selectedConversionProfile.getParameter("VideoSettings", "PixelFormat");
                    selectedPixelFormat = s;

                    s = selectedConversionProfile.getParameter("VideoSettings", "Aspect");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAspect = Properties.Resources.Auto;
                    else
                        selectedAspect = s;

                    s = selectedConversionProfile.getParameter("VideoSettings", "VideoBitRate");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedVideoBitRate = Properties.Resources.Auto;
                    else
                        selectedVideoBitRate = s;

                    s = selectedConversionProfile.getParameter("VideoSettings", "FrameRate");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedFrameRate = Properties.Resources.Auto;
                    else
                        selectedFrameRate = s;

                    // The synchronization fields fall back to None rather than Auto, which matches
                    // the first entry of the sync lists.
                    s = selectedConversionProfile.getParameter("VideoSettings", "syncMethod");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedVideoSynchronization = Properties.Resources.None;
                    else
                        selectedVideoSynchronization = s;

                    s = selectedConversionProfile.getParameter("VideoSettings", "Header_Tag");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedVideoTag = Properties.Resources.Auto;
                    else
                        selectedVideoTag = s;


                    ////

                    removeAudio = selectedConversionProfile.getParameter("AudioSettings", "RemoveAudio").Equals("1");

                    // The audio fields use the same rule: a default value maps to the localized
                    // Auto, and anything else is kept verbatim.
                    s = selectedConversionProfile.getParameter("AudioSettings", "Codec");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioCodec = Properties.Resources.Auto;
                    else
                        selectedAudioCodec = s;

                    s = selectedConversionProfile.getParameter("AudioSettings", "BitRate");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioBitRate = Properties.Resources.Auto;
                    else
                        selectedAudioBitRate = s;

                    s = selectedConversionProfile.getParameter("AudioSettings", "Channels");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioChannels = Properties.Resources.Auto;
                    else
                        selectedAudioChannels = s;

                    s = selectedConversionProfile.getParameter("AudioSettings", "Sampling");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioSampleRate = Properties.Resources.Auto;
                    else
                        selectedAudioSampleRate = s;

                    s = selectedConversionProfile.getParameter("AudioSettings", "Header_Tag");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioTag = Properties.Resources.Auto;
                    else
                        selectedAudioTag = s;

                    // A default audio sync value maps to the localized None, matching
                    // audioSynchronizationList.
                    s = selectedConversionProfile.getParameter("AudioSettings", "syncMethod");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedAudioSynchronization = Properties.Resources.None;
                    else
                        selectedAudioSynchronization = s;

                    /////

                    selectedFileExtension = selectedConversionProfile.getProfileFormat();

                    s = selectedConversionProfile.getParameter("FileSettings", "FileFormat");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedFileFormat = Properties.Resources.Auto;
                    else
                        selectedFileFormat = s;

                    // This is true only for "1"; any other stored text clears the check box.
                    limitDuration = selectedConversionProfile.getParameter("FileSettings", "LimitDuration").Equals("1");

                    // A default MaxDuration becomes an empty string, so the text box is shown
                    // blank rather than showing the stored placeholder.
                    s = selectedConversionProfile.getParameter("FileSettings", "MaxDuration");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        limitDurationValue = "";
                    else
                        limitDurationValue = s;

                    // A default SpecificTarget maps to the localized None entry.
                    s = selectedConversionProfile.getParameter("FileSettings", "SpecificTarget");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        selectedSpecificTarget = Properties.Resources.None;
                    else
                        selectedSpecificTarget = s;

                    // This is checked only when TimeOffsetEnabled is exactly "1".
                    startOffset = selectedConversionProfile.getParameter("FileSettings", "TimeOffsetEnabled").Equals("1");

                    // The raw text is copied into the field. The check box is then derived from
                    // it, because the profile has no separate flag for the size limit.
                    limitFilesizeValue = selectedConversionProfile.getParameter("FileSettings", "SizeLimit");
                    limitFilesize = false;
                    // The inner try stops a non-numeric size from aborting the rest of the load.
                    // Worked cases: "500" gives true; "0" or "-5" gives false; "abc" or "" throws,
                    // is caught, and stays false.
                    try
                    {
                        limitFilesize = Convert.ToInt32(limitFilesizeValue) > 0;
                    }
                    catch (Exception) { }

                    // A default TimeOffset becomes an empty string, so the offset box is shown
                    // blank.
                    s = selectedConversionProfile.getParameter("FileSettings", "TimeOffset");
                    if (VideoConversionProfile.isDefaultParamValue(s))
                        startOffsetValue = "";
                    else
                        startOffsetValue = s;

                    /////

                    additionalParameters = selectedConversionProfile.getParameter("Parameters", "");
                }

            }
            catch (Exception) { }
        }
        /// <summary>
        /// Builds a blank profile with an empty XML document and no path, adds it to profileList
        /// and selects it. Nothing is written to disk until Save is run.
        /// </summary>
        private void clearProfileValues()
        {
            VideoConversionProfile newProfile = new VideoConversionProfile("");
            newProfile.profileXml = new XmlDocument();
            // This is the text the combo box shows for the new entry. It is also what
            // encodeProfileXml later stores as the Name.
            newProfile.profileName = Properties.Resources.NewProfile;

            // Listed so the combo box can select it, which loads the defaults into the fields.
            profileList.Add(newProfile);
            selectedConversionProfile = newProfile;
            // This is assigned after the selection, so it is the name left in place even if
            // loading the new profile set the name from its empty path. Spaces are removed and
            // letters upper-cased; for example, "New Profile" becomes "NEWPROFILE".
            profileFileName = Properties.Resources.NewProfile.Replace(" ", "").ToUpper();
        }
        /// <summary>
        /// Builds a Template document from the current field values and is used by both Save and
        /// the test run. The localized Auto and None entries are written as the literal words
        /// "Auto" and "None", so the stored text is the same whichever language the resources use.
        /// The selected values must not be null, because .Equals is called on each of them.
        /// </summary>
        private XmlDocument encodeProfileXml()
        {
            XmlDocument xmlDocument = new XmlDocument();

            XmlDeclaration xmldecl;
            // The XML declaration names UTF-8 as the encoding, and XmlDocument.Save writes it at
            // the top of the file.
            xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.AppendChild(xmldecl);

            // All settings sections hang under this single Template element.
            XmlNode rootNode = xmlDocument.CreateElement("Template");

            xmlDocument.AppendChild(rootNode);

            // Create ORG nodes            
            XmlElement videoSettings = xmlDocument.CreateElement("VideoSettings");
            XmlElement audioSettings = xmlDocument.CreateElement("AudioSettings");
            XmlElement fileSettings = xmlDocument.CreateElement("FileSettings");
            XmlElement parameters = xmlDocument.CreateElement("Parameters");
            // The Name text comes from the combo box's display text, not from profileFileName. The
            // stored name and the file name can therefore differ.
            XmlElement profileName = xmlDocument.CreateElement("Name");
            XmlElement fileExtension = xmlDocument.CreateElement("Format");

            // Set Name Node value with combobox text from selected profile
            profileName.InnerText = this.ProfilesComboBox.Text;

            // Create SubNodes and append to ORG node

            // VIDEO SETTINGS NODES
            XmlNode videoSettings_RemoveVideo = videoSettings.AppendChild(xmlDocument.CreateElement("RemoveVideo"));
            // Booleans are written as "1" or "0", which matches the Equals("1") tests in
            // loadProfileValues.
            videoSettings_RemoveVideo.InnerText = removeVideo ? "1" : "0";

            XmlNode videoSettings_MPEG4HQ = videoSettings.AppendChild(xmlDocument.CreateElement("MPEG4HQ"));
            videoSettings_MPEG4HQ.InnerText = mpeg4HighQuality ? "1" : "0";

            XmlNode videoSettings_Codec = videoSettings.AppendChild(xmlDocument.CreateElement("Codec"));
            // Choosing the first list entry stores "Auto"; choosing, for example, "libx264" stores
            // "libx264" unchanged.
            videoSettings_Codec.InnerText = selectedVideoCodec.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedVideoCodec;

            XmlNode videoSettings_Resolution = videoSettings.AppendChild(xmlDocument.CreateElement("Resolution"));
            videoSettings_Resolution.InnerText = selectedResolution.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedResolution;

            XmlNode videoSettings_Aspect = videoSettings.AppendChild(xmlDocument.CreateElement("Aspect"));
            videoSettings_Aspect.InnerText = selectedAspect.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAspect;

            XmlNode videoSettings_VideoBitRate = videoSettings.AppendChild(xmlDocument.CreateElement("VideoBitRate"));
            videoSettings_VideoBitRate.InnerText = selectedVideoBitRate.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedVideoBitRate;

            XmlNode videoSettings_FrameRate = videoSettings.AppendChild(xmlDocument.CreateElement("FrameRate"));
            videoSettings_FrameRate.InnerText = selectedFrameRate.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedFrameRate;

            XmlNode videoSettings_SyncMethod = videoSettings.AppendChild(xmlDocument.CreateElement("syncMethod"));
            // Synchronization is compared with None, not Auto, matching the first entry of
            // videoSynchronizationList.
            videoSettings_SyncMethod.InnerText = selectedVideoSynchronization.Equals(aTubeCatcher.Properties.Resources.None) ? "None" : selectedVideoSynchronization;

            XmlNode videoSettings_HeaderTag = videoSettings.AppendChild(xmlDocument.CreateElement("Header_Tag"));
            videoSettings_HeaderTag.InnerText = selectedVideoTag.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedVideoTag;

            // Filter and pixel format are the only video nodes left out when empty. Every other
            // video node is always written.
            if (!string.IsNullOrEmpty(selectedVideoFilter))
            {
                XmlNode videoSettings_VideoFilter = videoSettings.AppendChild(xmlDocument.CreateElement("VideoFilter"));
                videoSettings_VideoFilter.InnerText = selectedVideoFilter;
            }

            if (!string.IsNullOrEmpty(selectedPixelFormat))
            {
                XmlNode videoSettings_PixelFormat = videoSettings.AppendChild(xmlDocument.CreateElement("PixelFormat"));
                videoSettings_PixelFormat.InnerText = selectedPixelFormat;
            }

            // AUDIO SETTINGS NODES
            XmlNode audioSettings_RemoveAudio = audioSettings.AppendChild(xmlDocument.CreateElement("RemoveAudio"));
            // The audio section follows the same rules as the video one: "1" or "0" for flags and
            // "Auto" or "None" for the placeholders.
            audioSettings_RemoveAudio.InnerText = removeAudio ? "1" : "0";

            XmlNode audioSettings_Codec = audioSettings.AppendChild(xmlDocument.CreateElement("Codec"));
            audioSettings_Codec.InnerText = selectedAudioCodec.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAudioCodec;

            XmlNode audioSettings_BitRate = audioSettings.AppendChild(xmlDocument.CreateElement("BitRate"));
            audioSettings_BitRate.InnerText = selectedAudioBitRate.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAudioBitRate;

            XmlNode audioSettings_Channels = audioSettings.AppendChild(xmlDocument.CreateElement("Channels"));
            audioSettings_Channels.InnerText = selectedAudioChannels.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAudioChannels;

            XmlNode audioSettings_Sample_Rate = audioSettings.AppendChild(xmlDocument.CreateElement("Sampling"));
            audioSettings_Sample_Rate.InnerText = selectedAudioSampleRate.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAudioSampleRate;

            XmlNode audioSettings_HeaderTag = audioSettings.AppendChild(xmlDocument.CreateElement("Header_Tag"));
            audioSettings_HeaderTag.InnerText = selectedAudioTag.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedAudioTag;

            XmlNode audioSettings_SyncMethod = audioSettings.AppendChild(xmlDocument.CreateElement("syncMethod"));
            audioSettings_SyncMethod.InnerText = selectedAudioSynchronization.Equals(aTubeCatcher.Properties.Resources.None) ? "None" : selectedAudioSynchronization;

            // FILE SETTINGS NODES
            XmlNode fileSettings_FileFormat = fileSettings.AppendChild(xmlDocument.CreateElement("FileFormat"));
            // The file format's Auto placeholder is saved as "Auto", just like the codec fields.
            fileSettings_FileFormat.InnerText = selectedFileFormat.Equals(aTubeCatcher.Properties.Resources.Auto) ? "Auto" : selectedFileFormat;

            XmlNode fileSettings_LimitDuration = fileSettings.AppendChild(xmlDocument.CreateElement("LimitDuration"));
            // The flag and its value are written as separate nodes. This keeps a typed duration
            // even when the limit is switched off.
            fileSettings_LimitDuration.InnerText = limitDuration ? "1" : "0";

            XmlNode fileSettings_MaxDuration = fileSettings.AppendChild(xmlDocument.CreateElement("MaxDuration"));
            // The duration text is written unvalidated, and an empty box writes an empty node.
            fileSettings_MaxDuration.InnerText = limitDurationValue;

            XmlNode fileSettings_SpecificTarget = fileSettings.AppendChild(xmlDocument.CreateElement("SpecificTarget"));
            // Both sides are lowercased before comparing, so "NONE", "none" and the localized None
            // all save as "None".
            fileSettings_SpecificTarget.InnerText = selectedSpecificTarget.ToLower().Equals(aTubeCatcher.Properties.Resources.None.ToLower()) ? "None" : selectedSpecificTarget;

            XmlNode fileSettings_TimeOffsetEnabled = fileSettings.AppendChild(xmlDocument.CreateElement("TimeOffsetEnabled"));
            fileSettings_TimeOffsetEnabled.InnerText = startOffset ? "1" : "0";

            XmlNode fileSettings_SizeLimit = fileSettings.AppendChild(xmlDocument.CreateElement("SizeLimit"));
            // There is no node for the limitFilesize check box. loadProfileValues sets it from
            // this number being above zero, so clearing the box alone does not change what is
            // saved.
            fileSettings_SizeLimit.InnerText = limitFilesizeValue;

            XmlNode fileSettings_TimeOffset = fileSettings.AppendChild(xmlDocument.CreateElement("TimeOffset"));
            // The offset text is stored unvalidated; TimeOffsetEnabled above records whether it
            // applies.
            fileSettings_TimeOffset.InnerText = startOffsetValue;

            // PARAMETERS NODE
            fileExtension.InnerText = selectedFileExtension;

            // InnerText escapes characters such as < and & when the document is written, so any
            // extra ffmpeg arguments survive the round trip.
            parameters.InnerText = additionalParameters;

            // Append subnodes to ORG node
            rootNode.AppendChild(profileName);
            // The root's children are appended in this order: Name, Parameters, VideoSettings,
            // Format, AudioSettings, FileSettings.
            rootNode.AppendChild(parameters);
            rootNode.AppendChild(videoSettings);
            rootNode.AppendChild(fileExtension);
            rootNode.AppendChild(audioSettings);
            rootNode.AppendChild(fileSettings);

            // The returned document is not saved here. The caller either writes it to disk or
            // hands it to the converter.
            return xmlDocument;
        }

        /// <summary>
        /// Always saves into the app-data profiles folder as profileFileName plus ".apf2", wherever
        /// the selected profile was loaded from. An existing file with that name is overwritten
        /// once the user answers Yes.
        /// </summary>
        private void encodeProfileValues()
        {
            // The profiles folder is fetched first so it can be created below if it does not exist
            // yet.
            string folder = StorageManager.getAppDataProfilesFolder();

            // Prevenire l'errore di File not found
            try { if (selectedConversionProfile != null) StorageManager.CanWriteToDirectory(Path.GetDirectoryName(selectedConversionProfile.profilePath)); }
            catch (Exception) { }

            // Directory.CreateDirectory also creates any missing parent folders, so the later Save
            // has a folder to write into.
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            // For example, with profileFileName "MyProfile" the path is "<profiles
            // folder>\MyProfile.apf2".
            string path = System.IO.Path.Combine(folder, profileFileName + ".apf2");

            // The XML is built before the prompt, so answering No simply discards it.
            XmlDocument xmlDocument = encodeProfileXml();

            // Ask for save profile
            if (System.Windows.MessageBox.Show(Properties.Resources.DoYouWantToSaveProfileChanges + "\n\n" + this.ProfilesComboBox.Text, Properties.Resources.SaveProfile,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Save file
                try
                {
                    // Save
                    xmlDocument.Save(path);

                    // The message shows the full path, which tells the user which file was
                    // written.
                    System.Windows.MessageBox.Show(Properties.Resources.ChangesSaved + "\n\n" + path, Properties.Resources.SaveProfile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception) { System.Windows.MessageBox.Show(Properties.Resources.CannotWriteOnSelectedFolder + "\n\n\n" + path, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
        }
        /// <summary>
        /// Lets the user pick a .apf2 file and checks that it loads as a profile with at least one
        /// XML child node. The file is copied into the app-data profiles folder, the list is
        /// reloaded and the first entry is selected. Every failure path, including an invalid file
        /// or any exception, ends at the error message after the try.
        /// </summary>
        private void RunImportProfile()
        {
            // The null-conditional operator gives null when the dialog returns no array, and
            // FirstOrDefault gives null for an empty one; either way the method returns quietly.
            var sourceFile = StorageManager.showGetFilesDialogWithCustomFilter(Properties.Resources.aTubeCatcherProfilesFile + " (*.apf2)|*.apf2")?.FirstOrDefault();
            if (String.IsNullOrEmpty(sourceFile))
                return;

            try
            {
                if (sourceFile != null)
                {
                    VideoConversionProfile profile = new VideoConversionProfile(sourceFile);

                    // A file counts as a profile only when its XML loaded and has child nodes.
                    // Otherwise control falls through to the error message.
                    if (profile.profileXml != null && profile.profileXml.ChildNodes.Count > 0)
                    {
                        // The copy keeps the source's file name, so importing "A.apf2" targets
                        // "<profiles folder>\A.apf2".
                        string destinationFile = Path.Combine(StorageManager.getAppDataProfilesFolder(), Path.GetFileName(sourceFile));

                        // Check destination
                        if (File.Exists(destinationFile) && (
                                System.Windows.MessageBox.Show(Properties.Resources.DoYouWantToOverwriteExistentFile + "\n\n" + destinationFile, Properties.Resources.ImportProfile,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No
                                ))
                        {
                            // This happens only when the file exists and the user declines to
                            // overwrite it. The path returned by getUniqueFileName is then used
                            // instead.
                            destinationFile = StorageManager.getUniqueFileName(destinationFile);
                        }

                        // Import
                        File.Copy(sourceFile, destinationFile, true);
                        // The reported path is the final destination, which may be the renamed
                        // one.
                        System.Windows.MessageBox.Show(Properties.Resources.ProfileImportedCorrectly + "\n\n" + destinationFile, Properties.Resources.ImportProfile, MessageBoxButton.OK, MessageBoxImage.Information);

                        // Reload profiles
                        ReloadProfiles();

                        // Selecting index 0 fires SelectionChanged whenever the index changes,
                        // which loads that profile's values into the fields.
                        this.ProfilesComboBox.SelectedIndex = 0;

                        System.Windows.MessageBox.Show(Properties.Resources.RestartTheApp, Properties.Resources.ImportProfile, MessageBoxButton.OK, MessageBoxImage.Information);

                        // Returning here skips the error message below, which is reached only on
                        // failure.
                        return;
                    }
                }
            }
            catch (Exception) { }

            // This is reached when the chosen file has no usable XML or when any step in the try
            // throws.
            System.Windows.MessageBox.Show(Properties.Resources.ErrorImportingProfile + "\n\n" + sourceFile, Properties.Resources.ImportProfile, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        /// <summary>
        /// Clears the static profile list and loads it again. profileList is replaced by a new
        /// collection, and the combo box rebinds to it.
        /// </summary>
        private void ReloadProfiles()
        {
            VideoConverter.conversionProfiles = null;
            LoadConversionProfiles();
        }
        /// <summary>
        /// Copies the selected profile's file, as it is on disk, into a folder the user picks.
        /// Field edits that have not been saved are not part of the export.
        /// </summary>
        private void RunExportProfile()
        {
            try
            {
                // Get Destination
                string destinationFolder = StorageManager.Open_SelectFolderDialog("");

                // An empty result, such as a cancelled dialog, ends the export without any
                // message.
                if (string.IsNullOrEmpty(destinationFolder))
                    return;


                // Both conditions must hold; an existing but read-only folder gets the warning
                // below.
                if (System.IO.Directory.Exists(destinationFolder) && StorageManager.CanWriteToDirectory(destinationFolder))
                {
                    // For example, folder "D:\Out" and profileFileName "MyProfile" start from
                    // "D:\Out\MyProfile.apf2". That path then goes through getUniqueFileName
                    // before it is used.
                    string destination = StorageManager.getUniqueFileName(Path.Combine(destinationFolder, profileFileName) + ".apf2");

                    // The copy source is the profile's own path, while the target name comes from
                    // profileFileName. The two names can differ.
                    File.Copy(selectedConversionProfile.profilePath, destination, true);

                    System.Windows.MessageBox.Show(Properties.Resources.ProfileExportedCorrectly + "\n\n" + destination, Properties.Resources.ExportProfile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(Properties.Resources.CannotWriteOnSelectedFolder + "\n\n\n" + destinationFolder, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception) { System.Windows.MessageBox.Show(Properties.Resources.ErrorExportingProfile, Properties.Resources.ExportProfile, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        /// <summary>
        /// Deletes the selected profile's file after a Yes answer, reloads the list and selects the
        /// first entry. The restart notice after the try is shown on every call: after No, after
        /// success and after a swallowed exception.
        /// </summary>
        private void RunDeleteProfile()
        {
            try
            {
                if (selectedConversionProfile != null &&
                    System.Windows.MessageBox.Show(Properties.Resources.ConfirmDeletionProfile + "\n\n" + selectedConversionProfile.profileName + "\n\n" + selectedConversionProfile.profilePath,
                    Properties.Resources.DeleteProfile,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    // Only the file is removed. The profile object stays referenced until the
                    // reload below replaces the list.
                    File.Delete(selectedConversionProfile.profilePath);

                    // The name is still readable here because selectedConversionProfile has not
                    // been replaced yet.
                    System.Windows.MessageBox.Show(Properties.Resources.ProfileDeletedCorrectly + "\n\n" + selectedConversionProfile.profileName, Properties.Resources.DeleteProfile, MessageBoxButton.OK, MessageBoxImage.Information);

                    // The reload rebuilds profileList without the deleted file.
                    ReloadProfiles();

                    this.ProfilesComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception) { }

            // This sits outside both the if and the try, so the notice appears even when nothing
            // was deleted.
            System.Windows.MessageBox.Show(Properties.Resources.RestartTheApp, Properties.Resources.DeleteProfile, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        //// Public

        // Public commands to control the logic
        public RelayCommand RunProfileTest { get; set; }
        /// <summary>
        /// The command properties do not raise PropertyChanged. Bindings see them only because the
        /// constructor assigns them all before InitializeComponent.
        /// </summary>
        public RelayCommand StopProfileTest { get; set; }
        public RelayCommand SaveProfile { get; set; }
        public RelayCommand NewProfile { get; set; }
        public RelayCommand ImportProfile { get; set; }
        public RelayCommand DeleteProfile { get; set; }
        public RelayCommand ExportProfile { get; set; }


        // Public lists
        public string[] videoCodecList { get => _videoCodecList; set => this.MutateVerbose(ref _videoCodecList, value, RaisePropertyChanged()); }
        /// <summary>
        /// Every list property uses the same pattern: the setter calls MutateVerbose with the
        /// delegate from RaisePropertyChanged, which is how the bound combo boxes learn of a new
        /// array.
        /// </summary>
        public string[] audioCodecList { get => _audioCodecList; set => this.MutateVerbose(ref _audioCodecList, value, RaisePropertyChanged()); }
        private string[]? _videoCodecList;
        private string[]? _audioCodecList;
        private string[]? _frameRateList;
        private string[]? _aspectList;
        private string[]? _audioChannelsList;
        private string[]? _audioSampleRateList;
        private string[]? _audioBitRateList;
        /// <summary>
        /// LoadConversionProfiles replaces this with a new collection on each load or reload,
        /// rather than changing it in place.
        /// </summary>
        private ObservableCollection<VideoConversionProfile>? _profileList;
        private string[]? _specificTargetList;
        private string[]? _audioTagList;
        private string[]? _audioSynchronizationList;
        private string[]? _videoSynchronizationList;

        //// PROFILES VARIABLES

        public ObservableCollection<VideoConversionProfile> profileList { get => _profileList; set => this.MutateVerbose(ref _profileList, value, RaisePropertyChanged()); }
        /// <summary>
        /// These are the four-character tag choices for the video Header_Tag field.
        /// </summary>
        public String[] videoTagList
        {
            get => _videoTagList;
            set => this.MutateVerbose(ref _videoTagList, value, RaisePropertyChanged());
        }

        public String[] audioChannelsList
        {
            get => _audioChannelsList;
            set => this.MutateVerbose(ref _audioChannelsList, value, RaisePropertyChanged());
        }

        public String[] aspectList
        {
            get => _aspectList;
            set => this.MutateVerbose(ref _aspectList, value, RaisePropertyChanged());
        }

        public string[] audioSampleRateList
        {
            get => _audioSampleRateList;
            set => this.MutateVerbose(ref _audioSampleRateList, value, RaisePropertyChanged());
        }

        public string[] frameRateList
        {
            get => _frameRateList;
            set => this.MutateVerbose(ref _frameRateList, value, RaisePropertyChanged());
        }

        public string[] audioBitRateList
        {
            get => _audioBitRateList;
            set => this.MutateVerbose(ref _audioBitRateList, value, RaisePropertyChanged());
        }
        public string[] specificTargetList
        {
            get => _specificTargetList;
            set => this.MutateVerbose(ref _specificTargetList, value, RaisePropertyChanged());
        }
        public string[] audioTagList
        {
            get => _audioTagList;
            set => this.MutateVerbose(ref _audioTagList, value, RaisePropertyChanged());
        }
        public string[] audioSynchronizationList
        {
            get => _audioSynchronizationList;
            set => this.MutateVerbose(ref _audioSynchronizationList, value, RaisePropertyChanged());
        }
        public string[] videoSynchronizationList
        {
            get => _videoSynchronizationList;
            set => this.MutateVerbose(ref _videoSynchronizationList, value, RaisePropertyChanged());
        }

        /// <summary>
        /// This holds the free-text extra arguments, stored as the Parameters node's text.
        /// </summary>
        private string _additionalParameters;
        private string[] _videoBitRateList;
        private string _testOutputFile;
        private string _selectedFileExtension;
        private string _testInputFile;
        private string _selectedVideoCodec;
        private string[] _resolutionList;
        private bool _mpeg4HighQuality;
        private bool _removeVideo;
        private string[] _fileExtensionList;
        private bool _removeAudio;
        private string[] _fileFormatList;




        /// <summary>
        /// This is bound to the profiles combo box. Setting it does not load any values by itself;
        /// loading happens in the combo box's SelectionChanged handler.
        /// </summary>
        private VideoConversionProfile _selectedConversionProfile;
        private string _profileFileName;
        private string[] _videoTagList;

        //// PROPS DE CONVERSIÓN DE VIDEO

        // Public variables del profile seleccionado y del input/output de pruebas

        // Video Tab
        public bool mpeg4HighQuality
        {
            get => _mpeg4HighQuality;
            set => this.MutateVerbose(ref _mpeg4HighQuality, value, RaisePropertyChanged());
        }

        public bool removeVideo
        {
            get => _removeVideo;
            set => this.MutateVerbose(ref _removeVideo, value, RaisePropertyChanged());
        }

        /// <summary>
        /// This holds either an encoder name or the localized Auto text, which encodeProfileXml
        /// turns into "Auto".
        /// </summary>
        public String selectedVideoCodec
        {
            get => _selectedVideoCodec;
            set => this.MutateVerbose(ref _selectedVideoCodec, value, RaisePropertyChanged());
        }

        public String[] resolutionList
        {
            get => _resolutionList;
            set => this.MutateVerbose(ref _resolutionList, value, RaisePropertyChanged());
        }

        public string selectedResolution
        {
            get => _selectedResolution;
            set => this.MutateVerbose(ref _selectedResolution, value, RaisePropertyChanged());
        }

        public string[] videoBitRateList
        {
            get => _videoBitRateList;
            set => this.MutateVerbose(ref _videoBitRateList, value, RaisePropertyChanged());
        }
        public string selectedAspect
        {
            get => _selectedAspect;
            set => this.MutateVerbose(ref _selectedAspect, value, RaisePropertyChanged());
        }
        public string selectedVideoBitRate
        {
            get => _selectedVideoBitRate;
            set => this.MutateVerbose(ref _selectedVideoBitRate, value, RaisePropertyChanged());
        }

        public string selectedFrameRate
        {
            get => _selectedFrameRate;
            set => this.MutateVerbose(ref _selectedFrameRate, value, RaisePropertyChanged());
        }

        public string selectedVideoSynchronization
        {
            get => _selectedVideoSynchronization;
            set => this.MutateVerbose(ref _selectedVideoSynchronization, value, RaisePropertyChanged());
        }

        public string selectedVideoTag
        {
            get => _selectedVideoTag;
            set => this.MutateVerbose(ref _selectedVideoTag, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Free text with no list behind it. An empty or null value means no VideoFilter node is
        /// written.
        /// </summary>
        public string selectedVideoFilter
        {
            get => _selectedVideoFilter;
            set => this.MutateVerbose(ref _selectedVideoFilter, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Like the filter, this is left out of the saved XML when empty.
        /// </summary>
        public string selectedPixelFormat
        {
            get => _selectedPixelFormat;
            set => this.MutateVerbose(ref _selectedPixelFormat, value, RaisePropertyChanged());
        }

        /////

        // Audio Tab

        public bool removeAudio
        {
            get => _removeAudio;
            set => this.MutateVerbose(ref _removeAudio, value, RaisePropertyChanged());
        }

        public String selectedAudioCodec
        {
            get => _selectedAudioCodec;
            set => this.MutateVerbose(ref _selectedAudioCodec, value, RaisePropertyChanged());
        }

        public string selectedAudioBitRate
        {
            get => _selectedAudioBitRate;
            set => this.MutateVerbose(ref _selectedAudioBitRate, value, RaisePropertyChanged());
        }

        public string selectedAudioChannels
        {
            get => _selectedAudioChannels;
            set => this.MutateVerbose(ref _selectedAudioChannels, value, RaisePropertyChanged());
        }

        public string selectedAudioSampleRate
        {
            get => _selectedAudioSampleRate;
            set => this.MutateVerbose(ref _selectedAudioSampleRate, value, RaisePropertyChanged());
        }

        public string selectedAudioTag
        {
            get => _selectedAudioTag;
            set => this.MutateVerbose(ref _selectedAudioTag, value, RaisePropertyChanged());
        }

        public string selectedAudioSynchronization
        {
            get => _selectedAudioSynchronization;
            set => this.MutateVerbose(ref _selectedAudioSynchronization, value, RaisePropertyChanged());
        }


        /////

        // File Tab

        public string selectedFileFormat
        {
            get => _selectedFileFormat;
            set => this.MutateVerbose(ref _selectedFileFormat, value, RaisePropertyChanged());
        }

        /// <summary>
        /// This pairs with limitDurationValue. Both are saved separately, so switching the limit
        /// off keeps the duration text.
        /// </summary>
        public bool limitDuration
        {
            get => _limitDuration;
            set => this.MutateVerbose(ref _limitDuration, value, RaisePropertyChanged());
        }

        /// <summary>
        /// The duration text is written to MaxDuration without validation or parsing.
        /// </summary>
        public string limitDurationValue
        {
            get => _limitDurationValue;
            set => this.MutateVerbose(ref _limitDurationValue, value, RaisePropertyChanged());
        }

        public string selectedSpecificTarget
        {
            get => _selectedSpecificTarget;
            set => this.MutateVerbose(ref _selectedSpecificTarget, value, RaisePropertyChanged());
        }

        public bool startOffset
        {
            get => _startOffset;
            set => this.MutateVerbose(ref _startOffset, value, RaisePropertyChanged());
        }

        /// <summary>
        /// This is not saved directly. On load it becomes true only when limitFilesizeValue parses
        /// as an integer above zero.
        /// </summary>
        public bool limitFilesize
        {
            get => _limitFilesize;
            set => this.MutateVerbose(ref _limitFilesize, value, RaisePropertyChanged());
        }

        public string startOffsetValue
        {
            get => _startOffsetValue;
            set => this.MutateVerbose(ref _startOffsetValue, value, RaisePropertyChanged());
        }

        /// <summary>
        /// This is the raw size-limit text, saved as SizeLimit. loadProfileValues tries
        /// Convert.ToInt32 on it to set limitFilesize.
        /// </summary>
        public string limitFilesizeValue
        {
            get => _limitFilesizeValue;
            set => this.MutateVerbose(ref _limitFilesizeValue, value, RaisePropertyChanged());
        }

        /////

        // Other tab

        public string testInputFile
        {
            get => _testInputFile;
            set => this.MutateVerbose(ref _testInputFile, value, RaisePropertyChanged());
        }

        /// <summary>
        /// Set by OutputFolderButton_Click. The Run test command needs this to be non-empty, but
        /// unlike the input file it is not checked for existence.
        /// </summary>
        public string testOutputFile
        {
            get => _testOutputFile;
            set => this.MutateVerbose(ref _testOutputFile, value, RaisePropertyChanged());
        }

        /// <summary>
        /// The text is copied into the Parameters node on save and read back from it on load.
        /// </summary>
        public string additionalParameters
        {
            get => _additionalParameters;
            set => this.MutateVerbose(ref _additionalParameters, value, RaisePropertyChanged());
        }

        ////  FILE EXTENSIONS FOR THE TEST
        public string selectedFileExtension
        {
            // The chosen output extension is also used when OutputFolderButton_Click builds the
            // test file name.
            get => _selectedFileExtension;
            set => this.MutateVerbose(ref _selectedFileExtension, value, RaisePropertyChanged());
        }

        // Public lists
        public string[] fileExtensionList
        {
            get => _fileExtensionList;
            set => this.MutateVerbose(ref _fileExtensionList, value, RaisePropertyChanged());
        }


        //// PROFILES VARIABLES

        public VideoConversionProfile selectedConversionProfile
        {
            get => _selectedConversionProfile;
            set => this.MutateVerbose(ref _selectedConversionProfile, value, RaisePropertyChanged());
        }

        public String profileFileName
        {
            // This becomes the saved file's name in encodeProfileValues and the exported file's
            // name in RunExportProfile. Save stays disabled while it is empty.
            get => _profileFileName;
            set => this.MutateVerbose(ref _profileFileName, value, RaisePropertyChanged());
        }

        /// <summary>
        /// The file format choices for FileSettings/FileFormat; the first entry, Auto, is saved as
        /// "Auto".
        /// </summary>
        public string[] fileFormatList { get => _fileFormatList; set => this.MutateVerbose(ref _fileFormatList, value, RaisePropertyChanged()); }
        private bool _limitDuration;
        private string _limitDurationValue;
        private string _selectedSpecificTarget;
        private bool _startOffset;
        private bool _limitFilesize;
        private string _startOffsetValue;
        private string _limitFilesizeValue;
        private string _selectedVideoFilter;
        private string _selectedPixelFormat;
        private string _selectedAudioTag;
        private string _selectedAudioSampleRate;
        private string _selectedAudioChannels;
        private string _selectedAudioBitRate;
        private string _selectedAudioCodec;
        private string _selectedVideoTag;
        private string _selectedVideoSynchronization;
        private string _selectedFrameRate;
        private string _selectedVideoBitRate;
        private string _selectedAspect;
        private string _selectedResolution;
        private string _selectedFileFormat;
        private string _selectedAudioSynchronization;


        //// SAVE AS FUNCTIONS
        private void OutputFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds the test output path in a folder the user picks, named from the TestFile
            // resource plus the selected extension. For example, folder "D:\Out", TestFile "Test"
            // and extension "MP4" give "D:\Out\Test.MP4", passed through getUniqueFileName. Any
            // exception is swallowed.
            try
            {
                string folder = StorageManager.Open_SelectFolderDialog("");

                // A folder that doesn't exist, including an empty result from the dialog, gets the
                // warning instead of a path.
                if (System.IO.Directory.Exists(folder) && StorageManager.CanWriteToDirectory(folder))
                {
                    // The extension is read at this moment, so choosing another extension later
                    // does not change testOutputFile.
                    testOutputFile = StorageManager.getUniqueFileName(Path.Combine(folder, Properties.Resources.TestFile) + "." + selectedFileExtension);
                }
                else
                {
                    System.Windows.MessageBox.Show(Properties.Resources.CannotWriteOnSelectedFolder + "\n\n\n" + folder, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Takes the first file the user picked as the test input. An empty selection sets
        /// testInputFile to null, which disables Run, and any exception leaves testInputFile
        /// unchanged.
        /// </summary>
        private void InputFileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var filesFounds = StorageManager.showGetFilesDialog();

                testInputFile = filesFounds.FirstOrDefault();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This handler is the route by which a profile chosen in the combo box, or selected in
        /// code, reaches the editing fields.
        /// </summary>
        private void ProfilesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            loadProfileValues();
        }
    }
}
