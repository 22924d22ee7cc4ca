/*
 * Builds and runs ffmpeg command lines for media conversion, media probing and thumbnail capture.
 * VideoConversionProfile reads an XML profile file and turns its VideoSettings, AudioSettings,
 * Parameters and FileSettings sections, in that order, into one ffmpeg argument string.
 * VideoConverter loads and caches these profiles from two folders, sorts them, and places a
 * profile's arguments between the input and output paths of a conversion. Conversions run ffmpeg
 * in the background: its standard error lines are parsed for total duration and current time,
 * which are reported through FFmpegProgress, and process exit is reported through FFMpegExited.
 * Probes and thumbnails instead wait for ffmpeg to finish, then parse its standard error text or
 * read the image it wrote to a file or to standard output. The instance methods share one tracked
 * process in exeProcess, which is the process CancelEncoding kills.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Xml;
using static System.Net.Mime.MediaTypeNames;

namespace aTubeCatcher
{
    /// <summary>
    /// A time range with an id and an optional thumbnail; the constructor sets only the two
    /// positions and leaves length and id at 0 and thumbnail null.
    /// </summary>
    struct VideoAudioRange
    {
        public double from { get; set; }
        public double to { get; set; }
        public double length { get; set; }
        public int id { get; set; }
        public System.Windows.Media.ImageSource thumbnail
        {
            get; set;
        }
        public VideoAudioRange(double fromPosition, double toPosition)
        {
            to = toPosition;
            from = fromPosition;
            length = 0;
            id = 0;
            thumbnail = null;
        }
    };
    /// <summary>
    /// One conversion profile loaded from an XML file, with helpers that read single settings and
    /// assemble the ffmpeg options.
    /// </summary>
    public class VideoConversionProfile
    {
        private string _profileName;
        private XmlDocument _profileXml;
        public string profilePath { get; set; }
        public string profileName
        {
            get { return _profileName; }
            set { _profileName = value; }
        }
        public XmlDocument profileXml
        {
            get { return _profileXml; }
            set { _profileXml = value; }
        }
        /// <summary>
        /// The profile is parsed only if the path is non-empty and the file exists; every exception
        /// is swallowed, so a file that fails to parse leaves profileXml null and profileName null,
        /// which the loader uses to skip it.
        /// </summary>
        public VideoConversionProfile(string _localProfilePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(_localProfilePath) && File.Exists(_localProfilePath))
                {
                    profilePath = _localProfilePath;
                    _profileXml = XmlParser.parseFile(profilePath);
                    // ChildNodes[1] is the document's second top-level node, taken as the
                    // profile's root element; its Name child gives the display name.
                    _profileName = _profileXml.ChildNodes[1]?["Name"]?.InnerText;

                }
                // A readable file without a Name element, or no file at all, gets the resource's
                // NoConversion name instead of null.
                if (_profileName == null)
                {
                    _profileName = Properties.Resources.NoConversion;
                }
            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// Treats null, empty, whitespace, "auto", "none" and "default" in any case as "leave the
        /// ffmpeg default", so the caller emits no option; for example "  Auto " becomes "auto" and
        /// returns true.
        /// </summary>
        public static bool isDefaultParamValue(string strParam)
        {
            var tmp = strParam?.Trim().ToLower();
            return tmp == "auto" || string.IsNullOrEmpty(tmp) || tmp == "none" || tmp == "default";
        }
        /// <summary>
        /// Builds the video options; each setting whose value is not a default value adds one
        /// option, appended in a fixed order.
        /// </summary>
        private static string parseVideoParameters(ref XmlDocument xml)
        {
            string strTmp;
            string str2Return = "";

            // Video is kept only when RemoveVideo is exactly "0"; a missing element returns null,
            // which falls through to "-vn" and drops the video stream.
            if (getProfileParameter(ref xml, "VideoSettings", "RemoveVideo") == "0")
            {
                // Variable bitrate takes precedence: when it is "1", VideoBitRate is ignored and
                // "-qscale 0" is used instead.
                if (getProfileParameter(ref xml, "VideoSettings", "Use_VariableBitRate") == "1")
                {
                    str2Return += @" -qscale 0 ";
                }
                else
                {
                    strTmp = getProfileParameter(ref xml, "VideoSettings", "VideoBitRate");
                    if (!isDefaultParamValue(strTmp))
                    {
                        // The bitrate is taken as kilobits, so "800" becomes "-vb 800k".
                        str2Return += " -vb " + strTmp + @"k";
                    }

                }
                // specifies resolution (320x240)
                strTmp = getProfileParameter(ref xml, "VideoSettings", "Resolution");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -s " + strTmp;
                }
                strTmp = getProfileParameter(ref xml, "VideoSettings", "Aspect");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -aspect " + strTmp;
                }
                //ensure that we support codec
                strTmp = getProfileParameter(ref xml, "VideoSettings", "Codec");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -vcodec " + strTmp;

                }

                //workaround for poor acceptation of divx5 as fourcc code
                strTmp = getProfileParameter(ref xml, "VideoSettings", "Header_Tag");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -vtag " + strTmp;
                }

                strTmp = getProfileParameter(ref xml, "VideoSettings", "MotionEstimation");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -me_method " + strTmp;
                }

                strTmp = getProfileParameter(ref xml, "VideoSettings", "FrameRate");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -r " + strTmp;
                }

                strTmp = getProfileParameter(ref xml, "VideoSettings", "syncMethod");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -vsync " + strTmp;
                }
                strTmp = getProfileParameter(ref xml, "VideoSettings", "MPEG4HQ");
                // Only the exact value "1" enables the fixed "-crf 28" option; any other value,
                // including "0", adds nothing.
                if (strTmp == "1")
                {
                    str2Return += " -crf 28 ";
                }
                strTmp = getProfileParameter(ref xml, "VideoSettings", "PixelFormat");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -pix_fmt " + strTmp;
                }
                strTmp = getProfileParameter(ref xml, "VideoSettings", "VideoFilter");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -vf " + strTmp;
                }
            }
            else
            {
                str2Return += " -vn ";
            }
            return str2Return;
        }
        /// <summary>
        /// Builds the audio options in the same way as the video options, with "-an" when audio is
        /// removed.
        /// </summary>
        private static string parseAudioParameters(ref XmlDocument xml)
        {
            string strTmp;
            string str2Return = "";

            // As with video, audio is kept only for exactly "0"; a missing RemoveAudio element
            // drops the audio stream.
            if (getProfileParameter(ref xml, "AudioSettings", "RemoveAudio") == "0")
            {
                //Select desired audio channels
                strTmp = getProfileParameter(ref xml, "AudioSettings", "Channels");
                if (!isDefaultParamValue(strTmp))
                {
                    // The names "stereo" and "mono" in any case map to channel counts 2 and 1; any
                    // other value, such as "6", is passed to -ac as it is.
                    switch (strTmp.ToLower())
                    {
                        case "stereo":
                            strTmp = "2";
                            break;
                        case "mono":
                            strTmp = "1";
                            break;
                    }
                    str2Return = str2Return + " -ac " + strTmp;
                }

                //Select desired audio bitrate
                strTmp = getProfileParameter(ref xml, "AudioSettings", "BitRate");
                if (!isDefaultParamValue(strTmp))
                {
                    //convert kbits to bits, why does ffmpeg report audio bitrate in bits anyway?
                    try
                    {
                        // The profile stores kilobits and the option receives bits: "128" becomes
                        // "-ab 128000"; a non-numeric value throws, is caught, and no -ab option
                        // is added.
                        str2Return += " -ab " + (Convert.ToInt32(strTmp) * 1000).ToString();
                    }
                    catch (Exception)
                    {

                    }
                }

                //Supposed to ensure that we support audio CODEC
                strTmp = getProfileParameter(ref xml, "AudioSettings", "Codec");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -acodec " + strTmp;
                }


                //Select desired audio sample rate
                strTmp = getProfileParameter(ref xml, "AudioSettings", "Sampling");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return = str2Return + " -ar " + strTmp;
                }

                //Audio Sync Method
                strTmp = getProfileParameter(ref xml, "AudioSettings", "syncMethod");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -async " + strTmp;
                }

                strTmp = getProfileParameter(ref xml, "AudioSettings", "Header_Tag");
                if (!isDefaultParamValue(strTmp))
                {
                    str2Return += " -atag " + strTmp;
                }
            }
            else
            {
                str2Return += " -an ";
            }
            return str2Return;
        }
        /// <summary>
        /// Builds the duration, offset, size limit, container and target options from FileSettings.
        /// </summary>
        private static string parseFileParameters(ref XmlDocument xml)
        {
            string strTmp;
            string str2Return = "";

            //Set Maximum clip duration
            if (getProfileParameter(ref xml, "FileSettings", "LimitDuration") == "1")
            {
                // MaxDuration is appended exactly as written, even if empty, whenever
                // LimitDuration is "1".
                str2Return = str2Return + " -t " + getProfileParameter(ref xml, "FileSettings", "MaxDuration");
            }
            //Offset start time
            if (getProfileParameter(ref xml, "FileSettings", "TimeOffsetEnabled") == "1")
            {
                str2Return = str2Return + " -ss " + getProfileParameter(ref xml, "FileSettings", "TimeOffset");
            }

            //Set Maximum file size
            strTmp = xml.ChildNodes[1]["FileSettings"]["SizeLimit"].InnerText;
            if (strTmp.Length > 0)
            {
                try
                {
                    // The limit is in megabytes and is converted to bytes: "10" gives "-fs
                    // 10485760"; the checked product throws for values of 2048 and above, which
                    // are caught so no -fs option is added.
                    str2Return = str2Return + " -fs " + checked(Convert.ToInt32(strTmp) * 1048576).ToString();
                }
                catch (Exception)
                {

                }
            }
            //ensure that we support container
            strTmp = getProfileParameter(ref xml, "FileSettings", "FileFormat");
            if (!isDefaultParamValue(strTmp))
            {
                str2Return += " -f " + strTmp;
            }

            //target
            strTmp = getProfileParameter(ref xml, "FileSettings", "SpecificTarget");
            if (!isDefaultParamValue(strTmp))
            {
                // A target of "custom", in any case, adds no -target option.
                if (strTmp.ToLower() != "custom")
                {
                    str2Return = " -target " + strTmp;
                }
            }
            return str2Return;
        }
        /// <summary>
        /// Returns the Format element's text, or null when the document, root or element is
        /// missing; other exceptions give an empty string.
        /// </summary>
        public string getProfileFormat()
        {
            try
            {
                return _profileXml?.ChildNodes[1]?["Format"]?.InnerText;
            }
            catch (Exception)
            {
                return "";
            }
        }
        public string getParameter(string sectionName, string paramName = "")
        {
            return getProfileParameter(ref _profileXml, sectionName, paramName);
        }
        /// <summary>
        /// With a parameter name, returns that child's text inside the section; with none, returns
        /// all text of the section. A missing section or parameter gives null, while an exception,
        /// such as a null document, leaves the initial empty string.
        /// </summary>
        public static string getProfileParameter(ref XmlDocument xml, string sectionName, string paramName = "")
        {
            string ret = "";
            try
            {
                if (paramName.Length > 0)
                {
                    ret = xml.ChildNodes[1][sectionName]?[paramName]?.InnerText;
                }
                else
                {
                    ret = xml.ChildNodes[1]?[sectionName]?.InnerText;
                }
            }
            catch (Exception)
            {

            }
            return ret;
        }
        private static string parseCustomParameters(ref XmlDocument xml)
        {
            // Appends the Parameters section text unchanged except that "-threads max" becomes the
            // processor count, for example "-threads 8" on an eight-core machine; the leading
            // space keeps it apart from the audio options.
            return (" " + getProfileParameter(ref xml, "Parameters", "")).Replace("-threads max", "-threads " + Environment.ProcessorCount.ToString());
        }
        /// <summary>
        /// Joins the four option groups in the order video, audio, custom, file; if one group
        /// throws, the groups already appended are returned without the rest.
        /// </summary>
        public string getConversorParemeters()
        {
            string str2Return = "";
            try
            {
                str2Return = parseVideoParameters(ref _profileXml);
                str2Return += parseAudioParameters(ref _profileXml);
                str2Return += parseCustomParameters(ref _profileXml);
                str2Return += parseFileParameters(ref _profileXml);
            }
            catch (Exception)
            {

            }
            return str2Return;
        }
        public override string ToString()
        {
            return profileName;
        }
    }
    /// <summary>
    /// Runs ffmpeg for conversion, probing and thumbnails, and owns the static cache of loaded
    /// profiles.
    /// </summary>
    class VideoConverter
    {
        /// <summary>
        /// Collects the standard error lines of a background run; it is created or cleared each
        /// time a process starts.
        /// </summary>
        private StringBuilder? strError;
        public delegate void reportTranscodingProgress(transcodeProgress progress);
        public event reportTranscodingProgress? FFmpegProgress;
        /// <summary>
        /// Cache of the full profile list, filled only by loads without a subfolder and then
        /// returned by later such loads.
        /// </summary>
        public static List<VideoConversionProfile>? conversionProfiles = null;
        
        public delegate void reportFFMpegExited();
        public event reportFFMpegExited? FFMpegExited;
        /// <summary>
        /// The single process this instance tracks; starting a new run disposes the previous one
        /// and CancelEncoding acts on the current one.
        /// </summary>
        private Process? exeProcess;

        
        private static string getFFmpegExePath()
        {
            // ffmpeg is run from Resource\ffmpeg beneath the directory part of App.AppBaseDir().
            return Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), @"Resource\ffmpeg\ffmpeg.dll");
        }
        /// <summary>
        /// Escapes a subtitle path for the ffmpeg subtitles filter. Backslashes are doubled first
        /// so the backslashes added by the later replacements are not doubled again: C:\s\a,b.srt
        /// becomes C\:\\s\\a\,b.srt, wrapped as -vf "subtitles='...'".
        /// </summary>
        public static string getInsertSubtitlesArguments(string subtitlesFilePath)
        {
            string drawTxTPath = subtitlesFilePath.Replace(@"\", @"\\");  // replace \ with \\  
            drawTxTPath = drawTxTPath.Replace(":", @"\:");
            drawTxTPath = drawTxTPath.Replace("'", @"\'");

            drawTxTPath = drawTxTPath.Replace(",", @"\,");

            return string.Format(@" -vf ""subtitles='{0}'"" ", drawTxTPath);
        }

        /// <summary>
        /// Loads the profiles in the MP3 subfolder together with the app-data profiles, and prefers
        /// a profile whose name contains both "MP3" and "192"; otherwise it takes the first
        /// containing "MP3", or null if none does.
        /// </summary>
        public static async Task<VideoConversionProfile?> GetMP3DefaultConversionProfileAsync()
        {
            var profiles = await loadConversionProfilesXmlAsync(@"\MP3");

            var profile = profiles.FirstOrDefault(x => x.profileName.Contains("MP3") && x.profileName.Contains("192"));
            if (profile == null)
            {
                profile = profiles.FirstOrDefault(x => x.profileName.Contains("MP3"));
            }
            return profile;
        }
 
        public static async Task<List<VideoConversionProfile>> loadConversionProfilesXmlAsync(string addToPath = "")
        {
            // Runs the blocking folder scan on a thread-pool thread so the caller's thread is not
            // held by the file reads.
            return await Task.Run(() => loadConversionProfilesXml(addToPath));
        }

        /// <summary>
        /// Loads the app-data profiles first and then the application's profiles folder, or a
        /// subfolder of it such as profiles\MP3 when addToPath is "\MP3". A folder that does not
        /// exist makes Directory.EnumerateFiles throw out of this method.
        /// </summary>
        public static List<VideoConversionProfile> loadConversionProfilesXml(string addToPath = "")
        {

            string appDataProfileDir = StorageManager.getAppDataProfilesFolder();
            // A cached list is returned only for the plain load; a subfolder load always rescans
            // and never replaces the cache.
            if (conversionProfiles != null && string.IsNullOrEmpty(addToPath)) 
                return conversionProfiles;

            List<VideoConversionProfile> localProfiles = new List<VideoConversionProfile>();

            var customProfiles = Path.Combine(App.AppBaseDir(), @"profiles" + addToPath);


            foreach (var file in Directory.EnumerateFiles(appDataProfileDir, "*.apf2", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    VideoConversionProfile vcp = new VideoConversionProfile(file);
              
                    // App-data profiles without a name, which happens when their file failed to
                    // parse, are left out.
                    if (!string.IsNullOrEmpty(vcp.profileName) )
                        localProfiles.Add(vcp);
                }
                catch (Exception)
                {
                }
            }
            foreach (var file in Directory.EnumerateFiles(customProfiles, "*.apf2", SearchOption.TopDirectoryOnly))
            {
                try
                {                  
                    VideoConversionProfile vcp = new VideoConversionProfile(file);
                    bool found = false;
                    foreach (var profile in localProfiles)
                    {
                        // A profile in the application folder is skipped when an app-data profile
                        // has the same file name without extension, compared case-insensitively,
                        // so a user copy of a profile replaces the bundled one.
                        found = Path.GetFileNameWithoutExtension(profile.profilePath).ToLower().Equals(Path.GetFileNameWithoutExtension(vcp.profilePath).ToLower());
                        if (found) break;
                    }
                    if (!found)
                        localProfiles.Add(vcp);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                SortProfiles(localProfiles);
            }
            catch(Exception){}
            if (string.IsNullOrEmpty(addToPath)) 
                conversionProfiles = localProfiles;

            return localProfiles;
        }

        /// <summary>
        /// Orders profiles by keyword group, with names containing MP3 first, then MP4, then MKV,
        /// then all others, and by name within a group: "AVI", "MP4 720p", "MP3 128" become "MP3
        /// 128", "MP4 720p", "AVI".
        /// </summary>
        public static void SortProfiles(List<VideoConversionProfile> profiles)
        {
            // Definindo a ordem desejada
            var keywordOrder = new Dictionary<string, int>
    {
        { "MP3", 1 },
        { "MP4", 2 },
        { "MKV", 3 }
    };
            // Função para determinar a prioridade de um perfil
            int GetPriority(VideoConversionProfile profile)
            {
                foreach (var kv in keywordOrder)
                {
                    // Contains is case-sensitive, so a name containing only "mp3" lands in the
                    // last group; a name containing several keywords gets the priority of the
                    // first matching key.
                    if (profile.profileName.Contains(kv.Key))
                    {
                        return kv.Value;  // Retorna a prioridade baseada na palavra-chave
                    }
                }
                return int.MaxValue; // Retorna um valor alto caso não haja correspondência com nenhuma palavra-chave
            }

            // Ordenando os perfis com base na prioridade
            profiles.Sort((x, y) =>
            {
                int priorityX = GetPriority(x);
                int priorityY = GetPriority(y);

                if (priorityX != priorityY)
                {
                    return priorityX.CompareTo(priorityY);
                }
                else
                {
                    // Ties use string.CompareTo, which compares with the current culture.
                    return x.profileName.CompareTo(y.profileName);  // Caso as prioridades sejam iguais, ordena por nome
                }
            });
        }
        /// <summary>
        /// Builds "-i src [subtitles filter] profile options -y dest" and starts ffmpeg in
        /// background mode, so the returned true only means the run was launched; progress and
        /// completion arrive through FFmpegProgress and FFMpegExited.
        /// </summary>
        public async Task<bool> convertVideo(string strSourceFile, string strDestFile,
                    VideoConversionProfile conversionProfile, string fileExtension = "", SubtitlesInfo? subs = null)

        {
            string strCMDLINE;
            string strMetaData = "";
            if(subs != null)
            {
                strMetaData = getInsertSubtitlesArguments(subs.Value.localfile);
            }
            if(fileExtension.Length > 0)
            {
                // A given extension replaces the destination's: "out.avi" with "mp4" becomes
                // "out.mp4".
                strDestFile = Path.ChangeExtension(strDestFile, fileExtension);
            }
            strCMDLINE = @" -i " + "\"" + strSourceFile + "\" "  + strMetaData + " " +  conversionProfile.getConversorParemeters() + " -y " + "\"" + strDestFile + "\"";
            /* First, do the conversion. */
            await executeFFMPEG(strCMDLINE, true);
            /* All done. */
            return true;
        }
        ~VideoConverter()
        {
        }

        private transcodeProgress conversionProgress = new transcodeProgress();
        /// <summary>
        /// Reads the current position from an ffmpeg progress line and drops the fractional
        /// seconds: "time=00:01:30.50" gives 90 seconds; a line without a match gives zero.
        /// </summary>
        private TimeSpan parseTranscodingTime(string str)
        {
            TimeSpan timeSpan = new TimeSpan();
            var match = Regex.Match(str, "time=(\\d+):(\\d+):(\\d+)\\.(\\d+)");
            if (match.Success)
            {

                timeSpan = new TimeSpan(0, int.Parse(match.Groups[1].Value),
                            int.Parse(match.Groups[2].Value),
                            int.Parse(match.Groups[3].Value));
            }
            return timeSpan;
        }
        /// <summary>
        /// Adds up every "Duration:" value in the text, dropping fractions, so two inputs of
        /// 00:01:00.00 and 00:00:30.00 give 90 seconds; null text makes Regex.Matches throw.
        /// </summary>
        private static TimeSpan parseStreamDuration(string str)
        {
            TimeSpan timeSpan = new TimeSpan();
            // todos os streams tem o seu tamanho de folha de dados
            foreach (Match matches in Regex.Matches(str, "Duration: (\\d+):(\\d+):(\\d+)\\.(\\d+)"))
            {
                if (matches.Success)
                {
                    timeSpan += new TimeSpan(0, int.Parse(matches.Groups[1].Value),
                                                int.Parse(matches.Groups[2].Value),
                                                int.Parse(matches.Groups[3].Value));
                }
            }


            return timeSpan;
        }

        /// <summary>
        /// Reads the resolution, SAR and DAR from the first video stream line. From "Stream #0:0:
        /// Video: h264, yuv420p, 1920x1080 [SAR 1:1 DAR 16:9]" it returns 1920, 1080, "1:1" and
        /// "16:9"; missing values stay 0 or empty.
        /// </summary>
        private Tuple<int, int, string, string> parseResolutionSARandDAR(string str)
        {
            // Padrão para capturar a resolução do stream
            var resolutionMatch = Regex.Match(str, @"Stream.+Video:.*, (\d+x\d+)", RegexOptions.Multiline);

            // Padrão para capturar o SAR (Sample Aspect Ratio)
            var sarMatch = Regex.Match(str, @"Stream.+Video:.*SAR (\d+[:]\d+)");

            // Padrão para capturar o DAR (Display Aspect Ratio)
            var darMatch = Regex.Match(str, @"Stream.+Video:.*DAR (\d+[:]\d+)");


            int width = 0, height = 0;
            string sar = "";
            string dar = "";
            // Verificar se encontramos a correspondência da resolução
            if (resolutionMatch.Success && resolutionMatch.Groups.Count >= 2 && resolutionMatch.Groups[1].Value.Contains("x"))
            {
                string resolution = resolutionMatch.Groups[1].Value;
                string[]? tmp = resolution?.Split('x');

                if (tmp != null)
                {
                    int.TryParse(tmp[0], out width);
                    int.TryParse(tmp[1], out height);
                }

            }

            // Verificar se encontramos a correspondência do SAR
            if (sarMatch.Success)
            {
                sar = sarMatch.Groups[1].Value;
            }

            // Verificar se encontramos a correspondência do DAR
            if (darMatch.Success)
            {
                dar = darMatch.Groups[1].Value;
            }
            return Tuple.Create(width, height, sar, dar);
        }

        /// <summary>
        /// Kills the tracked process and waits up to one second for it to end; exceptions, such as
        /// for a process that has already exited, are ignored.
        /// </summary>
        public void CancelEncoding()
        {
            if (exeProcess != null)
            {
                try
                {
                    exeProcess.Kill();
                    // Process didn't close after aborting, resulting in an abnormal program termination
                    exeProcess.WaitForExit(1000);
                }
                catch(Exception){}
            }
        }
        /// <summary>
        /// Runs ffmpeg on its own process, separate from the instance's tracked one, and returns
        /// its standard error text, or null if it does not start or anything throws.
        /// </summary>
        public static async Task<string> executeFFMPEGStatic(string arguments)
        {

            using (Process exeProcess = new Process())
            {
                var processInfo = new ProcessStartInfo(getFFmpegExePath(), arguments)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                };

                exeProcess.StartInfo = processInfo;
                try
                {
                    if (exeProcess.Start())
                    {
                        // ffmpeg's standard error is pumped into a stream from StreamManager;
                        // after the waits the stream is rewound to the start and read whole as
                        // text.
                        using (StreamReader reader = new StreamReader(StreamManager.GetStream()))
                        {
                            using (var pump = new StreamPump(exeProcess.StandardError.BaseStream, reader.BaseStream, 4096))
                            {
                                pump.Pump(null);
                                // The process gets up to three seconds and the pump one more
                                // second before reading, and the final WaitForExitAsync waits for
                                // the process to end before the text is returned.
                                exeProcess.WaitForExit(3000);
                                pump.Wait(1000);
                                reader.BaseStream.Seek(0L, SeekOrigin.Begin);
                                var ret = await reader.ReadToEndAsync();
                                await exeProcess.WaitForExitAsync();
                                return ret;
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            return null;
        }
        /// <summary>
        /// With isAsync false, waits for ffmpeg to finish and returns its whole standard error
        /// text, which is where ffmpeg writes stream information. With isAsync true, returns null
        /// at once and the lines are handled by P_ErrorDataReceived as they arrive.
        /// </summary>
        public async Task<string> executeFFMPEG(string arguments, bool isAsync = false)
        {
            if (exeProcess != null)
            {
                exeProcess.Dispose();
                exeProcess = null;
            }

            var processInfo = new ProcessStartInfo(getFFmpegExePath(), arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };

            exeProcess = new Process();
            // The Exited event, and so FFMpegExited, is raised only for background runs.
            exeProcess.EnableRaisingEvents = isAsync;
            exeProcess.StartInfo = processInfo;
            // use delegate to manage background info from the converter. Otherwhise the program will halt
            exeProcess.OutputDataReceived += new DataReceivedEventHandler(P_OutputDataReceived);

            exeProcess.ErrorDataReceived += new DataReceivedEventHandler(P_ErrorDataReceived);
            exeProcess.Exited += new EventHandler(P_Exited);

            // A fresh progress object per run keeps durations summed by an earlier run from adding
            // to this one.
            conversionProgress = null;  
            conversionProgress = new transcodeProgress();
            try
            {
                if (exeProcess.Start())
                {
                    if (strError != null)
                        strError.Clear();
                    else
                        strError = new StringBuilder();
                }
                if(!isAsync) 
                {
                    string ret = await exeProcess.StandardError.ReadToEndAsync();
                    await exeProcess.WaitForExitAsync();
                    return ret;
                }
                else
                {
                    // Starts event-driven reading of standard error so each line reaches
                    // P_ErrorDataReceived.
                    exeProcess.BeginErrorReadLine();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        private void P_Exited(object sender, EventArgs e)
        {
            if (FFMpegExited != null) FFMpegExited();
        }

        /// <summary>
        /// A null line marks the end of the stream and is ignored.
        /// </summary>
        private void P_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            strError.Append(e.Data);
            updateProgressVars(e.Data);
        }

        /// <summary>
        /// Each line adds any Duration values it holds to the total and updates the position from
        /// any "time=" value. For example a "Duration: 00:02:00.00" line sets 120, a later
        /// "time=00:00:30.00" line sets 30, and the event then reports 30 of 120 seconds.
        /// </summary>
        private void updateProgressVars(string str)
        {
            try
            {
                conversionProgress.durationInSeconds += parseStreamDuration(str).TotalSeconds;
            }
            catch (Exception)
            {

            }
            if (str.IndexOf("time=") > 0)
            {
                conversionProgress.currentTimePosition = parseTranscodingTime(str).TotalSeconds;
            }
            // The progress event is raised only once a duration is known and the position has not
            // passed it.
            if (conversionProgress.durationInSeconds > 0 && conversionProgress.durationInSeconds >= conversionProgress.currentTimePosition)
            {
                FFmpegProgress(conversionProgress);
            }
        }
        private void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
        }
        /// <summary>
        /// Burns subtitles into a copy of the video with the same path escaping as
        /// getInsertSubtitlesArguments, waiting for ffmpeg to finish; a missing source file does
        /// nothing and errors are ignored.
        /// </summary>
        public static async Task BurnSubtitlesInvideo(string srcFilePath, string dstFilePath, string subtitlesPath)
        {

            try
            {
                if (File.Exists(srcFilePath))
                {
                    string drawTxTPath = subtitlesPath.Replace(@"\", @"\\");  // replace \ with \\  
                    drawTxTPath = drawTxTPath.Replace(":", @"\:");
                    drawTxTPath = drawTxTPath.Replace("'", @"\'");
                    drawTxTPath = drawTxTPath.Replace(",", @"\,");

                    _ = await executeFFMPEGStatic(string.Format(@" -i ""{0}"" -vf ""subtitles='{1}'"" -threads 0 -y ""{2}""", srcFilePath, drawTxTPath, dstFilePath));
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// "ffmpeg -i file" with no output prints the input's information and exits, and its
        /// Duration lines are summed. A missing file, or a failed run whose null output makes the
        /// parse throw, gives a zero TimeSpan.
        /// </summary>
        public static async Task<TimeSpan> getVideoDuration(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    return parseStreamDuration(await executeFFMPEGStatic(string.Format(" -i \"{0}\"", filePath)));
                }
            }
            catch (Exception)
            {

            }
            return new TimeSpan();
        }

        /// <summary>
        /// Counts lines that name a video stream, one match per stream line.
        /// </summary>
        private int parseVideoTrackCount(string str)
        {
            MatchCollection allStreamsMatch = Regex.Matches(str, @"Stream.+Video:", RegexOptions.Multiline);

            int videoTrackMatch = 0;
            try
            {
                videoTrackMatch = allStreamsMatch?.Count() ?? 0;
            }
            catch (Exception)
            {
                videoTrackMatch = 0;
            }
            return videoTrackMatch;
        }
        /// <summary>
        /// Counts lines that name an audio stream, one match per stream line.
        /// </summary>
        private int parseAudioTrackCount(string str)
        {
            MatchCollection allStreamsMatch = Regex.Matches(str, @"Stream.+Audio:", RegexOptions.Multiline);

            int audioTrackMatch = 0;
            try
            {
                audioTrackMatch = allStreamsMatch?.Count() ?? 0;
            }
            catch (Exception)
            {
                audioTrackMatch = 0;
            }
            return audioTrackMatch;
        }
        /// <summary>
        /// Probes the file through the instance's tracked process, so it replaces any process this
        /// instance was tracking. A missing file or a failure returns an item with default values.
        /// </summary>
        public async Task<MyLibraryItem> getVideoInformation(string filePath)
        {
            MyLibraryItem mli = new MyLibraryItem();
            try
            {
                if (File.Exists(filePath))
                {
                    string strErrorString = await executeFFMPEG(string.Format(" -i \"{0}\"", filePath));
                    TimeSpan streamDuration = parseStreamDuration(strErrorString);
                    mli.length = streamDuration;
                    var resolutionAndAR = parseResolutionSARandDAR(strErrorString);
                    mli.audioTrackCount = parseAudioTrackCount(strErrorString);
                    mli.videoTrackCount = parseVideoTrackCount(strErrorString);
                    mli.Width = resolutionAndAR.Item1;
                    mli.Height = resolutionAndAR.Item2;
                    mli.SAR = resolutionAndAR.Item3;
                    mli.DAR = resolutionAndAR.Item4;
                }
            }
            catch (Exception)
            {
            }
            return mli;
        }
        /// <summary>
        /// Most raw way of getting thumbanil. It's used to identify if a file is indeed a media file. If it retuns true, ffmpeg was sucessfull to open file and capture frame.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="size"></param>
        /// <param name="intervalo"></param>
        /// <param name="additionalParams"></param>
        /// <param name="forceZeroInterval"></param>
        /// <returns></returns>
        public async Task<bool> getThumbNailFromVideoToFile(string filePath, string size = "310x182", double intervalo = 0, string additionalParams = "", bool forceZeroInterval = false, string outputFile = "")
        {
            
            // GetTempFileName creates an empty file, which is deleted so that File.Exists
            // afterwards reflects only what ffmpeg wrote.
            string Tmp = Path.GetTempFileName();
            File.Delete(Tmp);
            if(!string.IsNullOrEmpty(outputFile))
            {
                Tmp = outputFile;
            }
            // An interval of 0, unless forced, means the middle of the video with a minimum of one
            // second: a 7 s video gives 3.5, while a 1.2 s video or an unreadable duration of 0
            // gives 1.
            if (intervalo == 0 && !forceZeroInterval)
            {
                TimeSpan duracao = await getVideoDuration(filePath);
                Console.WriteLine(filePath + ":" + duracao.TotalSeconds);
                intervalo = duracao.TotalSeconds / 2;
                if (intervalo < 1)
                {
                    intervalo = 1;
                }
            }
            // The seek time is formatted with the "en" culture so the decimal separator is a dot,
            // as in "-ss 3.50"; a forced zero interval omits -ss and captures the first frame.
            var arguments = $" {((forceZeroInterval && intervalo == 0) ? " " : " -ss " + intervalo.ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en")))} " + 
                                        $"-i \"{filePath}\" -vframes 1 -s {size} {additionalParams} -f image2 -y \"{Tmp}\"";
            await executeFFMPEG(arguments);
            return File.Exists(Tmp);
        }
        /// <summary>
        /// Captures one frame into a temporary PNG, decodes it and deletes the file; the interval
        /// rules match getThumbNailFromVideoToFile.
        /// </summary>
        public async Task<System.Drawing.Image?> getThumbNailFromVideo(string filePath, string size = "310x182", double intervalo = 0, string additionalParams = "", bool forceZeroInterval = false)
        {
            System.Drawing.Image? img = null;
            string Tmp = Path.GetTempFileName();

            File.Delete(Tmp);
            Tmp = Path.ChangeExtension(Tmp, @"png");
            if (intervalo == 0 && !forceZeroInterval)
            {
                TimeSpan duracao = await getVideoDuration(filePath);
                Console.WriteLine(filePath + ":" + duracao.TotalSeconds);
                intervalo = duracao.TotalSeconds / 2;
                if (intervalo < 1)
                {
                    intervalo = 1;
                }
            }
            var arguments = string.Format(" {3} -i \"{0}\" -vframes 1 -s {2} {4} -y \"{1}\"",
                                            filePath, Tmp, size, (forceZeroInterval && intervalo == 0) ? " " : " -ss " + intervalo.ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en")), additionalParams);
            await executeFFMPEG(arguments);

            if (File.Exists(Tmp))
            {
                try
                {
                    // The bytes are decoded from a MemoryStream, so the temporary file is not kept
                    // open and can be deleted next; a decoding failure leaves img null.
                    img = System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(Tmp)));
                }
                catch (Exception)
                {
                    
                }
                File.Delete(Tmp);
            }
            else
            {
                // When ffmpeg wrote no file the caller gets a black 160x90 image instead.
                img = DrawFilledRectangle(160, 90);
            }
            return img;
        }

        /// <summary>
        /// Returns a new bitmap filled with black, which the caller owns.
        /// </summary>
        private static Bitmap DrawFilledRectangle(int x, int y)
        {
            Bitmap bmp = new Bitmap(x, y);
            using (Graphics graph = Graphics.FromImage(bmp))
            {
                System.Drawing.Rectangle ImageSize = new System.Drawing.Rectangle(0, 0, x, y);
                graph.FillRectangle(System.Drawing.Brushes.Black, ImageSize);
            }
            return bmp;
        }
       
        /// <summary>
        /// An interval of -1 asks IdentifyBestCapturePosition for a seek time; any other value is
        /// used as its absolute value, so -30 seeks to 30 seconds.
        /// </summary>
        public static async Task<System.Drawing.Image> GetThumbnailInternal(string file, int width = 310, int height = 182, double intervalo = -1, string additionalParams = "")
        {
            double interval;
            if (intervalo == -1)
            {
                interval = await IdentifyBestCapturePosition(file);
            }
            else
            {
                interval = Math.Abs(intervalo);
            }
            try//Normal conditions
            {
                using (var p = new Process())
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.FileName = getFFmpegExePath();
                    // ffmpeg writes one image2 frame to standard output ("pipe:"), which
                    // GetThumbnailFromProcess reads, so no temporary file is needed.
                    p.StartInfo.Arguments = $"-v quiet -ss {interval.ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en"))} -i \"{file}\" -an -frames:v 1 -s {width}x{height} {additionalParams} -f image2 pipe:";
                    p.StartInfo.LoadUserProfile = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.Start();
                    return GetThumbnailFromProcess(p);
                }
            }
            catch (Exception)//This should never happen, but there is no problem in adding a fail-safe
            {
                return DrawFilledRectangle(160, 90);
            }
        }

        /// <summary>
        /// Writes a thumbnail file and returns whether it exists; if ffmpeg produced nothing, a
        /// black 160x90 JPEG is written so the path still holds an image.
        /// </summary>
        public static async Task<bool> GetThumbnailInternalToFile(string file, string outputFile, int width = 310, int height = 182, double intervalo = -1, string additionalParams = "")
        {
            double interval;
            if (intervalo == -1)
            {
                interval = await IdentifyBestCapturePosition(file);
            }
            else
            {
                interval = Math.Abs(intervalo);
            }
            try//Normal conditions
            {
                using (var p = new Process())
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.FileName = getFFmpegExePath();
                    if (intervalo == -1)
                    {
                        // For -1 this command does not seek and lets ffmpeg's thumbnail filter
                        // pick a representative frame from each group of 100 frames.
                        p.StartInfo.Arguments = $"-v quiet -i \"{file}\" -vf thumbnail=n=100 -an -frames:v 1 -s {width}x{height} {additionalParams} -f image2 -threads 0 -y \"{outputFile}\"";
                    }
                    else
                    {
                        p.StartInfo.Arguments = $"-v quiet -ss {interval.ToString("f", System.Globalization.CultureInfo.GetCultureInfo("en"))} -i \"{file}\" -an -frames:v 1 -s {width}x{height} {additionalParams} -f image2 -y \"{outputFile}\"";
                    }
                    p.StartInfo.LoadUserProfile = false;
                    p.StartInfo.RedirectStandardOutput = false;
                    p.Start();
                    await p.WaitForExitAsync();
                    
                }
            }
            catch (Exception)//This should never happen, but there is no problem in adding a fail-safe
            {
            }
            if (!File.Exists(outputFile))
            {
                System.Drawing.Image img = System.Drawing.Image.FromHbitmap(DrawFilledRectangle(160, 90).GetHbitmap());
                img.Save(outputFile, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            return File.Exists(outputFile);
        }
        /// <summary>
        /// Picks a seek time from the duration: over ten minutes a fifth of it, otherwise a third,
        /// so 1200 s gives 240 and 300 s gives 100; a zero duration gives 0, the start.
        /// </summary>
        private static async Task<double> IdentifyBestCapturePosition(string file)
        {
            try
            {
                var duration = (await VideoConverter.getVideoDuration(file)).TotalSeconds;
                if (duration > (10 * 60))
                {
                    return duration / 5;//Fifth of the duration 
                }
                else
                {
                    return duration / 3;
                }
            }
            catch (Exception)
            {
            }
            // If measuring the duration throws, the file size sets the time instead: under 10 MB 5
            // s, over 750 MB 600 s, over 500 MB 300 s, over 100 MB 120 s, over 50 MB 60 s,
            // otherwise 20 s; for example 600 MB gives 300.
            var fileSize = new FileInfo(file).Length;
            if (fileSize < (10 * 1024 * 1024))//10 MB
            {
                return 5;//5 seconds
            }
            else if (fileSize > (750 * 1024 * 1024))//750 MB
            {
                return 600;//10 minutes
            }
            else if (fileSize > (500 * 1024 * 1024))//500 MB
            {
                return 300;//5 minutes
            }
            else if (fileSize > (100 * 1024 * 1024))//100 MB
            {
                return 120;//2 minutes
            }
            else if (fileSize > (50 * 1024 * 1024))//50 MB
            {
                return 60;//1 minute
            }
            else
            {
                return 20;
            }
        }
        /// <summary>
        /// Collects the image ffmpeg writes to standard output into memory and decodes it; an empty
        /// output gives the black placeholder and an undecodable one gives null.
        /// </summary>
        private static System.Drawing.Image? GetThumbnailFromProcess(Process p)
        {
            const int outputUpdateTimeoutInMilliseconds = 20000;
            long lastValue = 0;

            System.IO.MemoryStream outMemoryStream = new MemoryStream();
            using (var pump = new StreamPump(p.StandardOutput.BaseStream, outMemoryStream, 4096))
            {
                pump.Pump(null);
                // The process is checked every 20 seconds; if no new bytes arrived in that
                // interval it is killed, so a stalled ffmpeg ends after at most one silent
                // interval.
                while (!p.WaitForExit(outputUpdateTimeoutInMilliseconds))
                {
                    if (lastValue != outMemoryStream.Position)
                    {
                        lastValue = outMemoryStream.Position;
                    }
                    else
                    {
                        p.Kill();
                    }
                }
                int exitCode = p.ExitCode;
                // After exit the pump gets up to two more seconds to finish copying before the
                // length is checked.
                pump.Wait(2000);
                if (outMemoryStream.Length == 0)
                {
                    return System.Drawing.Image.FromHbitmap(DrawFilledRectangle(160, 90).GetHbitmap());
                }
                try
                {
                    // The pump left the position at the end of what it wrote, so the stream is
                    // rewound before Image.FromStream reads it.
                    outMemoryStream.Seek(0L, SeekOrigin.Begin);
                    return System.Drawing.Image.FromStream(outMemoryStream);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
