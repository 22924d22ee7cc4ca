/*
 * Gets media metadata for a URL by running the yt_dlp Python module inside an embedded Python
 * runtime, then turns the returned JSON into MediaInfo objects. extractVideoAsync runs
 * getExecutePythonScriptYTDL on a worker thread and passes its JSON text to
 * parseExtractorResponse. That parser accepts a single info object, an object holding an "entries"
 * array, or a bare array. When the Python route returns nothing for a YouTube URL,
 * ParseYouTubeInitialPlayerResponse scrapes the page HTML with regexes instead. The Python engine
 * is initialized once per process and shared, and each call takes the GIL and works in a fresh
 * scope.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace aTubeCatcher{ 
 /// <summary>
 /// Implements ISiteHandler. Only extractVideoAsync reads the optional cancellation source, and it
 /// checks it only before and after extraction.
 /// </summary>
 internal class GeneralExtractor: ISiteHandler
    {
        /// <summary>
        /// This stays null when the parameterless constructor is used, and extractVideoAsync then
        /// falls back to a token that never cancels.
        /// </summary>
        public CancellationTokenSource cancelToken;
        public GeneralExtractor(CancellationTokenSource token){
            cancelToken = token;
        }
        public GeneralExtractor()
        {
        }
        /// <summary>
        /// Returns yt_dlp's sanitized info dictionary as JSON text. If that fails for a YouTube
        /// URL, it returns the scraped fallback record, which may be null. Otherwise a failure
        /// gives the empty string.
        /// </summary>
        public string getExecutePythonScriptYTDL(string url, bool disablePlaylist = false, string defaultSearch = "")
        {
            string retval = "";
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // PythonEngine state is static, so this block runs only for the first call in the
            // process, and later calls go straight to acquiring the GIL.
            if (!PythonEngine.IsInitialized)
            {
                var pythonDLL = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\python-3.13.1-embed-amd64\\python313.dll");
                bool is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
                // IntPtr.Size is 8 only in a 64-bit process. A process can load only a DLL of its
                // own bitness, so the process bitness decides which build is used, not the OS
                // bitness.
                bool is64BitProcess = IntPtr.Size == 8;

                if(is64BitOperatingSystem && is64BitProcess)
                {
                    // A 64-bit process on a 64-bit OS gets the amd64 build.
                    pythonDLL = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\python-3.13.1-embed-amd64\\python313.dll");
                }
                else if(is64BitOperatingSystem == true && is64BitProcess==false)
                {
                    // A 32-bit process gets the win32 build, whether the OS is 64-bit or not.
                    pythonDLL = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\python-3.13.1-embed-win32\\python313.dll");
                }
                else
                {
                    pythonDLL = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\python-3.13.1-embed-win32\\python313.dll");
                }
                try
                {
                    // pythonnet loads the library named in Runtime.PythonDLL during Initialize, so
                    // it has to be set first.
                    Runtime.PythonDLL = pythonDLL;
                    PythonEngine.Initialize();
                }
                catch (Exception ex) { }
                // Initialize leaves the GIL held by this thread. Releasing it here lets later
                // Py.GIL() calls on thread-pool threads acquire it instead of blocking forever.
                PythonEngine.BeginAllowThreads();
            }
            try
            {
                // The GIL is held for the whole extraction. The scope is disposed afterwards, so
                // the names imported here do not carry over into the next call.
                using (Py.GIL())
                using (PyModule scope = Py.CreateScope())
                {
                    dynamic os = scope.Import("os");
                    dynamic sys = scope.Import("sys");
                    dynamic io = scope.Import("io");
                    dynamic json = scope.Import("json");

                    string utils_path = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\utils.dat");
                    string deno_path = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), "Resource\\deno\\deno.exe");
                    // Putting the bundled utils.dat first on sys.path makes the yt_dlp import
                    // below look there before any other location.
                    sys.path.insert(0, utils_path);

                    dynamic ytDLP = scope.Import("yt_dlp");
                    dynamic stdout_io = io.StringIO();
                    // Both streams are redirected to in-memory buffers so yt_dlp's printed output
                    // does not reach the host console. sys is interpreter-wide, so the assignment
                    // is not limited to this scope.
                    sys.stdout = stdout_io;

                    dynamic stderr_io = io.StringIO();
                    sys.stderr = stderr_io;
                    sys.stdout.flush();

                    var pyOptions = new PyDict();
                    var pyPath = new PyDict();
                    // The cache temp folder is used for yt_dlp's temp and home paths when it is
                    // writable, and the system temp path otherwise. Both keys get the same string.
                    if (StorageManager.CanWriteToDirectory(StorageManager.getCacheTempFolder()))
                    {
                        pyPath["temp"] = new PyString(StorageManager.getCacheTempFolder());
                        pyPath["home"] = pyPath["temp"];
                    }
                    else
                    {
                        pyPath["temp"] = new PyString(Path.GetTempPath());
                        pyPath["home"] = pyPath["temp"];
                    }
                    // The js_runtimes option is added only when the bundled deno executable exists
                    // on disk. Otherwise yt_dlp is left to its own defaults.
                    if (File.Exists(deno_path))
                    {
                        var js_runtimes = new PyDict();
                        var deno = new PyDict();
                        deno["path"] = new PyString(deno_path);
                        js_runtimes["deno"] = deno;
                        pyOptions["js_runtimes"] = js_runtimes;
                    }
                    pyOptions["paths"] = pyPath;
                    // default_search is set only for a non-empty value, so plain URL extraction
                    // keeps yt_dlp's default behaviour.
                    if (string.IsNullOrEmpty(defaultSearch) == false)
                    {
                        pyOptions["default_search"] = new PyString(defaultSearch);
                    }
                    // PyInt(1) is truthy in Python, so these act as true flags. Nothing is
                    // downloaded; only metadata is extracted.
                    pyOptions["no_warnings"] = new PyInt(1);
                    pyOptions["skip_download"] = new PyInt(1);
                    pyOptions["cachedir"] = new PyString(StorageManager.getAppDataFolder());
                    // With playlists disabled, a video URL that belongs to a playlist yields just
                    // that video. Otherwise "in_playlist" makes playlist entries come back without
                    // each one being resolved, and parseExtractorResponse then builds one
                    // MediaInfo per entry, reading the entry's "url" when "original_url" is
                    // absent.
                    if (disablePlaylist == true)
                    {
                        pyOptions["noplaylist"] = new PyInt(1);
                    }
                    else
                    {
                        pyOptions["extract_flat"] = new PyString("in_playlist");
                    }
                    if (aTubeCatcher.Properties.Settings.Default.UseProxyServer)
                    {
                        var proxy = WebDownloader.GetProxy();
                        if (proxy != null)
                        {
                            // AbsoluteUri gives the full proxy URI string, including scheme and
                            // port, which is the form yt_dlp's proxy option takes.
                            var proxyAddress = ((WebProxy)proxy).Address.AbsoluteUri;
                            pyOptions["proxy"] = new PyString(proxyAddress);
                        }
                    }
                    dynamic ydl = ytDLP.YoutubeDL(pyOptions);
                    PyString pUrl = new PyString(url);
                    try {
                        // extract_info with download false returns the info dictionary.
                        // sanitize_info makes it JSON-serializable so that json.dumps can produce
                        // the string that dynamic converts into retval.
                        var info = ydl.extract_info(Py.kw("url", pUrl, "download", false));
                        retval = json.dumps(ydl.sanitize_info(info));
                    }
                    catch (Exception ex)
                    {
                    }
                    sys.stdout.flush();

                    // The captured stdout text is read out of the buffer as a .NET string.
                    dynamic strOutput = stdout_io.getvalue();
                    string consoleOutput = (string)strOutput;
                }
            }
            catch (Exception ex2)
            {
            }
            stopWatch.Stop();
            TimeSpan t = stopWatch.Elapsed;
            // Formats elapsed time as hours:minutes:seconds.hundredths. For example, 1 second and
            // 234 ms gives "00:00:01.23", because 234 / 10 = 23.
            string strStopWatch = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
            t.Hours, t.Minutes, t.Seconds,
            t.Milliseconds / 10);
            // The HTML fallback runs only when the Python path produced nothing and the URL text
            // contains "youtube." or "youtu.be". It can still return null.
            if(String.IsNullOrEmpty(retval))
            {
                if (url.Contains("youtube.") || url.Contains("youtu.be"))
                {
                    retval = GeneralExtractor.ParseYouTubeInitialPlayerResponse(url);
                }
            }
            return retval;
        }
        /// <summary>
        /// Downloads the page and pulls the first title, scheduledStartTime, videoId and thumbnails
        /// matches out of the raw HTML. It returns an indented JSON record only for pages that
        /// carry a scheduled start time, and null in every other case, including any download or
        /// parse failure.
        /// </summary>
        public static string ParseYouTubeInitialPlayerResponse(string url)
        {
            try
            {
                byte[] htmlResponse = GalneLioFileUtils.GetFileFromUrl(url);
                string html = System.Text.Encoding.UTF8.GetString(htmlResponse);

                // Regular expressions to match title, scheduled start time, video ID and thumbnails
                string titleRegex = @"""title""\s*:\s*""(.*?)""";
                // The quotes around the value are optional, so both "scheduledStartTime":"123" and
                // "scheduledStartTime":123 capture the digits 123.
                string scheduledStartTimeRegex = @"""scheduledStartTime""\s*:\s*""?(\d+)""?";
                string videoIdRegex = @"""videoId""\s*:\s*""(.*?)""";
                // The non-greedy \[.*?\] stops at the first closing bracket. A thumbnails array
                // containing nested brackets is therefore cut short, JArray.Parse throws, and the
                // whole method returns null.
                string thumbnailRegex = @"""thumbnails""\s*:\s*(\[.*?\])";

                // Create regex objects
                Regex titleRegexObj = new Regex(titleRegex);
                Regex scheduledStartTimeRegexObj = new Regex(scheduledStartTimeRegex);
                Regex videoIdRegexObj = new Regex(videoIdRegex);
                Regex thumbnailRegexObj = new Regex(thumbnailRegex);

                // Find matches
                System.Text.RegularExpressions.Match titleMatch = titleRegexObj.Match(html);
                System.Text.RegularExpressions.Match scheduledStartTimeMatch = scheduledStartTimeRegexObj.Match(html);
                System.Text.RegularExpressions.Match videoIdMatch = videoIdRegexObj.Match(html);
                System.Text.RegularExpressions.Match thumbnailMatch = thumbnailRegexObj.Match(html);

                // Without a scheduled start time, the page is not treated as an upcoming stream
                // and no record is produced.
                if (!scheduledStartTimeMatch.Success)
                {
                    return null;
                }
                // Extract matched data
                string title = titleMatch.Success ? titleMatch.Groups[1].Value : "Title not found";
                string scheduledStartTime = scheduledStartTimeMatch.Success ? scheduledStartTimeMatch.Groups[1].Value : "Scheduled Start Time not found";
                // Missing pieces become placeholder text rather than null, so every key in the
                // output record always holds a string.
                string videoId = videoIdMatch.Success ? videoIdMatch.Groups[1].Value : "Video ID not found";
                string thumbnailUrl = "Thumbnail URL not found";
                if (thumbnailMatch.Success)
                {
                    // Only the first entry of the thumbnails array is used. An entry with no "url"
                    // keeps the placeholder.
                    JArray thumbnails = JArray.Parse(thumbnailMatch.Groups[1].Value);
                    if (thumbnails.Count > 0)
                    {
                        thumbnailUrl = thumbnails[0]["url"]?.ToString() ?? "Thumbnail URL not found";
                    }
                }
                // Create a dictionary to hold the extracted data
                var extractedData = new Dictionary<string, object>
                {
                    { "title", title },
                    { "scheduled_time", scheduledStartTime.ToString() },
                    { "original_url", url },
                    { "thumbnail", thumbnailUrl },
                    { "videoid", videoId}
                };

                // Serialize the dictionary object to a pretty-formatted JSON string
                return JsonConvert.SerializeObject(extractedData, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Any exception, whether from the download, the text decoding or JArray.Parse,
                // results in null.
                return null;
            }
        }
        /// <summary>
        /// Runs the blocking Python extraction on a thread-pool thread. If cancellation was already
        /// requested, an OperationCanceledException reaches the caller. If cancellation arrives
        /// during extraction, parsing is skipped and null is returned.
        /// </summary>
        public async Task<List<MediaInfo>> extractVideoAsync(string url, bool disablePlaylist = false, string defaultSearch = "")
        {
            List<MediaInfo> mediaInformation = null;
            await Task.Run(async () =>
            {
                // A null cancellation source yields a default token that never reports
                // cancellation.
                CancellationToken ct = cancelToken?.Token ?? new CancellationToken();
                ct.ThrowIfCancellationRequested();
                // The extraction itself cannot be interrupted, because the token is checked only
                // before this call and after it.
                string extractorResponse = this.getExecutePythonScriptYTDL(url, disablePlaylist, defaultSearch);
                if (!ct.IsCancellationRequested)
                    mediaInformation = await parseExtractorResponse(extractorResponse).ConfigureAwait(false);
            }).ConfigureAwait(false);
            return mediaInformation;
        }
        /// <summary>
        /// Returns one MediaInfo per JSON object. It returns null when the text parses as neither
        /// an object nor an array, which includes null or empty input. Entries that throw while
        /// being mapped are left out of the list, and the rest are kept.
        /// </summary>
        private async Task<List<MediaInfo>> parseExtractorResponse(string response)
        {
            List<MediaInfo> retval = null;
            await Task.Run(async () =>
            {
                retval = new List<MediaInfo>();
                JObject info;
                JArray root = null;
                try
                {
                    info = JObject.Parse(response);
                    if (info.ContainsKey("entries"))
                    {
                        // ToObject returns null when "entries" is JSON null. In that case the
                        // top-level object itself is treated as the only item.
                        root = info["entries"].ToObject<JArray>();
                        if (root == null)
                        {
                            root = new JArray();
                            root.Add(info);
                        }
                    }
                    else
                    {
                        // A plain info object with no entries becomes a one-item list, so the loop
                        // below handles single videos and playlists the same way.
                        root = new JArray();
                        root.Add(info);
                    }
                }
                catch (Exception ex)
                {
                    // JObject.Parse throws on text whose top level is an array, such as a list of
                    // records, so the array form is tried here.
                    try
                    {
                        if(root==null)
                            root = JArray.Parse(response);
                    }
                    catch (Exception ex2)
                    {
                    }
                }
                if(root==null)
                {
                    retval = null;
                    return;
                }
                foreach (JObject json in root)
                {
                    // Each entry is mapped inside its own try, so one malformed entry is dropped
                    // without losing the others.
                    try
                    {
                        MediaInfo media = new MediaInfo();
                        string _originalURL = "";
                        // "original_url" is preferred. Flat playlist entries usually carry only
                        // "url", so that key is the fallback.
                        if (json.ContainsKey("original_url"))
                        {
                            _originalURL = json["original_url"]?.ToString();
                        }
                        else if (json.ContainsKey("url"))
                        {
                            _originalURL = json["url"]?.ToString();
                        }
                        if (!String.IsNullOrEmpty(_originalURL))
                        {
                            media.originalURL = _originalURL;
                            // The favicon is fetched per entry and awaited before moving on, so a
                            // long playlist makes one request after another.
                            media.favIcon = await new GetFavIconFromUrl().getIcon(_originalURL);
                        }
                        if (json.ContainsKey("scheduled_time"))
                        {
                            media.scheduledTime = json["scheduled_time"]?.ToString();
                        }
                        if (json.ContainsKey("title"))
                        {
                            media.title = json["title"]?.ToString();
                        }
                        if (json.ContainsKey("cookies"))
                        {
                            media.cookies = json["cookies"]?.ToString();
                            // The stored cookie string keeps only name=value pairs, with
                            // attributes such as Path removed.
                            media.cookies = this.filterCookies(media.cookies);
                        }
                        // The capitalized key is checked first and wins when both spellings are
                        // present.
                        if (json.ContainsKey("Referer"))
                        {
                            media.referer = json["Referer"]?.ToString();
                        }
                        else if (json.ContainsKey("referer"))
                        {
                            media.referer = json["referer"]?.ToString();
                        }
                        try
                        {
                            // Both caption dictionaries are merged into one list of properties,
                            // each named by a language code. A language present in both can
                            // therefore be added twice.
                            List<JToken> subs = null;
                            if(json.ContainsKey("automatic_captions"))
                            {
                                if(subs==null)
                                {
                                    subs = new List<JToken>();
                                }
                                subs.AddRange(json["automatic_captions"].ToList());
                            }
                            if(json.ContainsKey("requested_subtitles"))
                            {
                                if (subs == null)
                                {
                                    subs = new List<JToken>();
                                }
                                subs.AddRange(json["requested_subtitles"].ToList());
                            }
                            if (subs?.Count>0)
                            {
                                if(media.subtitles.items==null)
                                {
                                    media.subtitles.items = new List<SubtitleItem>();
                                }
                                foreach (JToken subsParent in subs)
                                {
                                    JProperty prop = (JProperty)subsParent;
                                    // Only properties whose value is an array of format objects
                                    // are read. Other value shapes are skipped.
                                    if (prop.Value.GetType() == typeof(JArray))
                                    {
                                        foreach (JObject subItem in prop.Value.ToArray())
                                        {
                                            if (subItem.ContainsKey("ext") && subItem.ContainsKey("url"))
                                            {
                                                // Only the first "vtt" format per language is kept,
                                                // and the break stops scanning that language. For
                                                // example, ["json3","srv1","vtt","ttml"] adds just
                                                // the vtt URL.
                                                if (subItem["ext"].ToString().Equals("vtt"))
                                                {
                                                    media.subtitles.items.Add(new SubtitleItem() { language = prop.Name, extension = subItem["ext"].ToString(), url = subItem["url"].ToString() });
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        // Every entry parsed here is marked as a web download, whatever its source
                        // site.
                        media.Type = Download_MediaType.WebDownload;

                        // This value is only the starting choice. The thumbnails loop below may
                        // replace it.
                        if (json.ContainsKey("thumbnail"))
                        {
                            media.thumbnailUrl = json["thumbnail"]?.ToString();
                        }
                        // "live_status" takes precedence. Only "is_live", compared ignoring case,
                        // counts as live, so values such as "was_live" give false.
                        if(json.ContainsKey("live_status"))
                        {
                            media.isLiveStream = json["live_status"].ToString().Equals(
                                "is_live",
                                StringComparison.OrdinalIgnoreCase);
                        }
                        else if (json.ContainsKey("is_live"))
                        {
                            try
                            {
                                // A non-boolean "is_live" value throws inside Value<bool>, and
                                // isLiveStream keeps its previous value.
                                media.isLiveStream =
                                    json["is_live"].Value<bool>();
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        if (json.ContainsKey("thumbnails"))
                        {
                            JArray jsonThumbnails = JArray.FromObject(json["thumbnails"]);
                            if (jsonThumbnails != null)
                            {
                                int maxWidth = 0;
                                int currentWidth = 0;

                                // A single-item thumbnails list is ignored, leaving the
                                // "thumbnail" value chosen above.
                                if (jsonThumbnails.Count > 1)
                                {
                                    foreach (JToken subToken in jsonThumbnails)
                                    {
                                        JObject subJson = JObject.FromObject(subToken);
                                        if (subJson != null)
                                        {
                                            if (subJson.ContainsKey("width") && subJson.ContainsKey("url"))
                                            {
                                                if (int.TryParse(subJson["width"].ToString(), out currentWidth) == true)
                                                {
                                                    // The first entry with a well-formed URL is taken
                                                    // whatever its width, because maxWidth is still 0.
                                                    // After that, an entry replaces it only when it is
                                                    // wider but no wider than 400. For example, with 120
                                                    // (webp), 168 (jpg) and 480, 120 is picked and the
                                                    // loop continues because it is webp, then 168 is
                                                    // picked and the loop stops.
                                                    if ((currentWidth > maxWidth && currentWidth <= 400) || maxWidth == 0)
                                                    {
                                                        if(System.Uri.IsWellFormedUriString(subJson["url"].ToString(), UriKind.Absolute))
                                                        {
                                                            maxWidth = currentWidth;
                                                            media.thumbnailUrl = subJson["url"].ToString();
                                                            // Scanning stops at the first chosen URL that is not
                                                            // webp. A webp pick stays provisional in case a
                                                            // wider, non-webp entry follows.
                                                            if (media.thumbnailUrl.Contains(".webp") == false)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //if video and audio stream are different then 'format_id' will concatenate video and audio ids seperated by plus sign
                        if(json.ContainsKey("format_id"))
                        {
                            // For example, "137+140" gives selectedFormats ["137","140"], while a
                            // single "18" gives ["18"].
                            string strFormatId = json["format_id"].ToString();
                            media.defaultFormatId = strFormatId;
                            media.selectedFormats = strFormatId.Split('+');
                        }

                        if (json.ContainsKey("formats")) //YoutubeDl Format
                        {
                            // Insert(0) reverses yt_dlp's order, so the formats [a,b,c] end up in
                            // fileURL as [c,b,a].
                            JArray formats = JArray.FromObject(json["formats"]);
                            if (media.fileURL == null)
                                media.fileURL = new ObservableCollection<MediaUrl>();
                            foreach (JToken format in formats)
                            {
                                MediaUrl dwnUrl = new MediaUrl();
                                try
                                {
                                    // The quality label is built as width x height, for example
                                    // "1920x1080". Missing values leave it as "x" or "1920x". If
                                    // MediaQuality rejects the string, a default quality is used
                                    // so the fields below can still be set.
                                    dwnUrl.quality = new MediaQuality(format["width"]?.ToString() + "x" + format["height"]?.ToString());
                                }
                                catch (Exception ex)
                                {
                                    dwnUrl.quality = new MediaQuality();
                                }
                                var _formatJson = (JObject)format;
                                if (_formatJson.ContainsKey("http_headers"))
                                {
                                    dwnUrl.http_headers = new WebHeaderCollection();
                                    foreach (JToken header in _formatJson["http_headers"])
                                    {
                                        try
                                        {
                                            // Each header is added on its own, so one header that
                                            // fails to cast or that WebHeaderCollection rejects is
                                            // skipped without losing the rest.
                                            JProperty prop = (JProperty)header;
                                            dwnUrl.http_headers.Add(prop.Name.ToString(), prop.Value.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                                if (_formatJson.ContainsKey("cookies"))
                                {
                                    dwnUrl.cookies = this.filterCookies(_formatJson["cookies"]?.ToString());
                                }
                                if(_formatJson.ContainsKey("vcodec"))
                                {
                                    dwnUrl.quality.videoCodec = format["vcodec"]?.ToString();
                                }
                                if (_formatJson.ContainsKey("acodec"))
                                {
                                    dwnUrl.quality.audioCodec = format["acodec"]?.ToString();
                                }
                                if (_formatJson.ContainsKey("abr"))
                                {
                                    dwnUrl.quality.audioBitrate = format["abr"]?.ToString();
                                }
                                if (_formatJson.ContainsKey("vbr"))
                                {
                                    dwnUrl.quality.videoBitrate = format["vbr"]?.ToString();
                                }
                                dwnUrl.quality.name = format["format"]?.ToString();
                                dwnUrl.quality.formatId = format["format_id"]?.ToString();
                                long size = 0;
                                // A missing, null or non-integer filesize fails TryParse, and
                                // RemoteSize is left unset.
                                if (long.TryParse(format["filesize"]?.ToString(), out size))
                                {
                                    dwnUrl.RemoteSize = size;
                                }
                                dwnUrl.sourceUrl = format["url"]?.ToString();
                                // These run after every quality field above has been filled, so
                                // whatever containsVideo and containsAudio inspect is already in
                                // place.
                                dwnUrl.quality.hasVideo = MediaQuality.containsVideo(dwnUrl.quality);
                                dwnUrl.quality.hasAudio = MediaQuality.containsAudio(dwnUrl.quality);
                                media.fileURL.Insert(0, dwnUrl);
                            }
                        }
                        retval.Add(media);
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }).ConfigureAwait(false);            
            return retval;
        }
        /// <summary>
        /// Splits a cookie string on ';' and keeps only name=value pairs, dropping the Domain,
        /// Path, Secure and Expires attributes by exact, case-sensitive name. It removes one
        /// leading space per name and strips double quotes from values. Each kept pair ends in ";
        /// ". For example, a=1; Path=/; b="x" becomes "a=1; b=x; ".
        /// </summary>
        private string filterCookies(string cookies)
        {
            if (String.IsNullOrEmpty(cookies) == false)
            {
                string[] cookiePairs = cookies.Split(";");
                string cName, cValue;
                StringBuilder cookieONLY = new StringBuilder();
                try
                {
                    foreach (var pair in cookiePairs)
                    {
                        // Pairs without '=', such as a bare Secure flag, are skipped.
                        if (pair.Contains("="))
                        {
                            cName = pair.Substring(0, pair.IndexOf("="));
                            cValue = pair.Substring(pair.IndexOf("=") + 1);
                            // A pair that starts with '=' has an empty name, so Substring throws
                            // here. The catch then ends the loop and only the pairs built so far
                            // are returned.
                            if (cName.Substring(0, 1) == " ")
                            {
                                //remove first space that we created as we separated at ```;```
                                cName = cName.Substring(1);
                            }
                            switch (cName)
                            {
                                case "Domain":
                                case "Path":
                                case "Secure":
                                case "Expires":
                                    break;
                                default:
                                    {
                                        cValue = cValue.Replace("\"", "");
                                        cookieONLY.Append(cName + "=" + cValue + "; "); //we added space at the end as we have separated by ```;``` and we have removed at reading at no reason
                                        break;
                                    }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                return cookieONLY.ToString();
            }
            // Null or empty input gives null rather than an empty string.
            return null;
        }
    }
}
