/*
 * Drives camera and microphone recording through the CaptureManager proxy for a WPF view.
 * initCaptureControl creates the proxy's control objects and loads its XML lists of sources,
 * encoders and sinks into XmlDataProviders the UI binds to, and the user's picks come back as the
 * XmlNode and index properties. Start_Click turns those picks into a file name, compressed media
 * types, file output nodes and source nodes, then starts a session and a one-second timer.
 * Stop_Click ends the session and prepends a "duration    path" entry to recordingsList, which
 * playbackFile later splits apart. initCaptureControl must succeed before Start_Click, which
 * relies on the control fields it fills.
 */
using CaptureManagerToCSharpProxy;
using CaptureManagerToCSharpProxy.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;

namespace aTubeCatcher
{
    /// <summary>
    /// Each bindable property routes its setter through MutateVerbose, passing the delegate from
    /// RaisePropertyChanged so the UI hears about changes.
    /// </summary>
    internal class DeviceCapturerViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only through the delegate built by RaisePropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the document from getCollectionOfSourcesAsync, loaded in initCaptureControl; the
        /// selected source, stream and media type nodes are read from it.
        /// </summary>
        public XmlDataProvider xmlSources
        {
            get => _xmlSources;
            set
            {
                this.MutateVerbose(ref _xmlSources, value, RaisePropertyChanged());
            }
        }
        /// <summary>
        /// Holds the encoder list from getCollectionOfEncodersAsync; the selected encoder nodes
        /// must carry a CLSID attribute and the encoder mode nodes a GUID attribute.
        /// </summary>
        public XmlDataProvider xmlEncoders
        {
            get => _xmlEncoders;
            set
            {
                this.MutateVerbose(ref _xmlEncoders, value, RaisePropertyChanged());
            }
        }

        public XmlDataProvider xmlEncoderModeProvider
        {
            get => _xmlEncoderModeProvider;
            set
            {
                this.MutateVerbose(ref _xmlEncoderModeProvider, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// Filled from getCollectionOfSinksAsync in initCaptureControl; setFileName reads the Value
        /// and GUID attributes of the node chosen from it as selectedFileFormat.
        /// </summary>
        public XmlDataProvider xmlXmlContainerTypeProvider
        {
            get => _xmlXmlContainerTypeProvider;
            set
            {
                this.MutateVerbose(ref _xmlXmlContainerTypeProvider, value, RaisePropertyChanged());
            }
        }

        /// <summary>
        /// Created in initCaptureControl; every control and factory field below comes from it,
        /// directly or through another control.
        /// </summary>
        private CaptureManager mCaptureManager;
        /// <summary>
        /// Builds the session in Start_Click from the array of source nodes.
        /// </summary>
        private ISessionControlAsync mISessionControl;
        /// <summary>
        /// The running session; non-null from a successful createSessionAsync until Stop_Click or a
        /// failed start closes it.
        /// </summary>
        private ISessionAsync mISession;
        private ISinkControlAsync mSinkControl;
        /// <summary>
        /// Window handle for the preview renderer; it must be set before Start_Click when
        /// showPreview is true, because createOutputNodeAsync receives it.
        /// </summary>
        public IntPtr EVRDisplayHandle;
        public ISourceControlAsync mSourceControl;
        public IEncoderControlAsync mEncoderControl;
        /// <summary>
        /// Set by setFileName from the chosen container GUID; getOutputNodes returns an empty list
        /// while it is null.
        /// </summary>
        private IFileSinkFactoryAsync mFileSinkFactory;
        private IStreamControlAsync mStreamControl;
        /// <summary>
        /// Used by getSourceNode to split one video stream into preview and encoder branches.
        /// </summary>
        private ISpreaderNodeFactoryAsync mSpreaderNodeFactory;
        private IEVRSinkFactoryAsync mEVRMultiSinkFactory;
        /// <summary>
        /// Tracks the proxy session; Stop_Click only stops and closes the session when this is not
        /// Stopped.
        /// </summary>
        private State mState;
        /// <summary>
        /// Full output path built by setFileName; getOutputNodes passes it to the file sink and
        /// Stop_Click shows it in the recordings list.
        /// </summary>
        private string mFilename;
        /// <summary>
        /// Drives the CanExecute of the start and stop commands, so it must change before and after
        /// each recording.
        /// </summary>
        private recordingState recordState = recordingState.Stopped;
        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Counted up by the timer tick and reset to zero in Stop_Click after the list entry is
        /// written.
        /// </summary>
        private int _secondsElapsed;
        private XmlDataProvider _xmlSources;
        private XmlDataProvider _xmlEncoders;
        private XmlDataProvider _xmlEncoderModeProvider;
        private XmlDataProvider _xmlXmlContainerTypeProvider;
        /// <summary>
        /// Passed as uint to the encoder for both the compressed type and the encoder node; the
        /// constructor starts it at 100.
        /// </summary>
        private int _CompressionQuality;
        private XmlNode _selectedVideoStreamSource;
        private XmlNode _selectedVideoSourceMediaType;
        private XmlNode _selectedVideoEncoder;
        private XmlNode _selectedVideoEncodingMode;
        private XmlNode _selectedVideoCompressedMediaType;
        private XmlNode _selectedAudioSource;
        private XmlNode _selectedAudioSream;
        private XmlNode _selectedVideoSource;
        private XmlNode _selectedAudioMediaType;
        private XmlNode _selectedAudioEncoder;
        private XmlNode _selectedAudioEncodingMode;
        private XmlNode _selectedAudioCompressedMediaType;
        private XmlNode _selectedFileFormat;
        private string _TimeStampText;
        private string _defaultSavePath;
        /// <summary>
        /// A negative index makes getCompressedMediaType and getSourceNode return null, so audio is
        /// then left out.
        /// </summary>
        private int _selectedAudioCompressedMediaTypeIndex;
        /// <summary>
        /// A negative index makes the video helpers return null, which leaves video out of the
        /// session.
        /// </summary>
        private int _selectedVideoCompressedMediaTypeIndex;
        private int _selectedIndexFromRecordingsList;
        private string _errorText;
        private string _statusText;
        private bool _showPreview;
        private bool _recordAudio;

        /// <summary>
        /// Sets defaults and ties defaultSavePath to the MyLibraryPath setting; the capture
        /// controls are not created here but in initCaptureControl.
        /// </summary>
        public DeviceCapturerViewModel()
        {
            recordingsList = new ObservableCollection<string>();
            CompressionQuality = 100;
            showPreview = true;
            createRelayCommands();
            recordAudio = true;
            selectedIndexFromRecordingsList = 0;
            TimeStampText = "00:00:00";
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;

            // Keeps defaultSavePath in step with later edits of the setting, so the next
            // Start_Click checks and uses the new folder.
            Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;
        }

        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other settings are ignored, so only the library path is mirrored.
            if(e.PropertyName == "MyLibraryPath")
            {
                defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            }
        }

        /// <summary>
        /// Start is only enabled while recordState is Stopped and stop only while it is Started;
        /// playback is always enabled.
        /// </summary>
        private void createRelayCommands()
        {
            startRecording = new RelayCommand(arg => Start_Click(arg), arg => recordState == recordingState.Stopped);
            stopRecording = new RelayCommand(arg => Stop_Click(), arg => recordState == recordingState.Started);
            playbackRecording = new RelayCommand(arg => playbackFile(arg), arg => true);
        }

        public RelayCommand playbackRecording { get; set; }
        public RelayCommand stopRecording { get; set; }
        public RelayCommand startRecording { get; set; }
        public int CompressionQuality
        {
            get => _CompressionQuality;
            set
            {
                this.MutateVerbose(ref _CompressionQuality, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoStreamSource
        {
            get => _selectedVideoStreamSource;
            set
            {
                this.MutateVerbose(ref _selectedVideoStreamSource, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoSourceMediaType
        {
            get => _selectedVideoSourceMediaType;
            set
            {
                this.MutateVerbose(ref _selectedVideoSourceMediaType, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoEncoder
        {
            get => _selectedVideoEncoder;
            set
            {
                this.MutateVerbose(ref _selectedVideoEncoder, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoEncodingMode
        {
            get => _selectedVideoEncodingMode;
            set
            {
                this.MutateVerbose(ref _selectedVideoEncodingMode, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoCompressedMediaType
        {
            get => _selectedVideoCompressedMediaType;
            set
            {
                this.MutateVerbose(ref _selectedVideoCompressedMediaType, value, RaisePropertyChanged());
            }
        }


        public XmlNode selectedAudioSource
        {
            get => _selectedAudioSource;
            set
            {
                this.MutateVerbose(ref _selectedAudioSource, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedAudioSream
        {
            get => _selectedAudioSream;
            set
            {
                this.MutateVerbose(ref _selectedAudioSream, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedVideoSource
        {
            get => _selectedVideoSource;
            set
            {
                this.MutateVerbose(ref _selectedVideoSource, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedAudioMediaType
        {
            get => _selectedAudioMediaType;
            set
            {
                this.MutateVerbose(ref _selectedAudioMediaType, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedAudioEncoder
        {
            get => _selectedAudioEncoder;
            set
            {
                this.MutateVerbose(ref _selectedAudioEncoder, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedAudioEncodingMode
        {
            get => _selectedAudioEncodingMode;
            set
            {
                this.MutateVerbose(ref _selectedAudioEncodingMode, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedAudioCompressedMediaType
        {
            get => _selectedAudioCompressedMediaType;
            set
            {
                this.MutateVerbose(ref _selectedAudioCompressedMediaType, value, RaisePropertyChanged());
            }
        }

        public XmlNode selectedFileFormat
        {
            get => _selectedFileFormat;
            set
            {
                this.MutateVerbose(ref _selectedFileFormat, value, RaisePropertyChanged());
            }
        }        

        public ObservableCollection<string> recordingsList { get; set; }

        public string TimeStampText
        {
            get => _TimeStampText;
            set
            {
                this.MutateVerbose(ref _TimeStampText, value, RaisePropertyChanged());
            }
        }

        public string defaultSavePath
        {
            get => _defaultSavePath;
            set
            {
                this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged());
            }
        }

        public int selectedAudioCompressedMediaTypeIndex
        {
            get => _selectedAudioCompressedMediaTypeIndex;
            set
            {
                this.MutateVerbose(ref _selectedAudioCompressedMediaTypeIndex, value, RaisePropertyChanged());
            }
        }

        public int selectedVideoCompressedMediaTypeIndex
        {
            get => _selectedVideoCompressedMediaTypeIndex;
            set
            {
                this.MutateVerbose(ref _selectedVideoCompressedMediaTypeIndex, value, RaisePropertyChanged());
            }
        }

        public int selectedIndexFromRecordingsList
        {
            get => _selectedIndexFromRecordingsList;
            set
            {
                this.MutateVerbose(ref _selectedIndexFromRecordingsList, value, RaisePropertyChanged());
            }
        }

        public string errorText
        {
            get => _errorText;
            set
            {
                this.MutateVerbose(ref _errorText, value, RaisePropertyChanged());
            }
        }

        public string statusText
        {
            get => _statusText;
            set
            {
                this.MutateVerbose(ref _statusText, value, RaisePropertyChanged());
            }
        }

        public bool showPreview
        {
            get => _showPreview;
            set
            {
                this.MutateVerbose(ref _showPreview, value, RaisePropertyChanged());
            }
        }

        public bool recordAudio
        {
            get => _recordAudio;
            set
            {
                this.MutateVerbose(ref _recordAudio, value, RaisePropertyChanged());
            }
        }

        //Helping methods
        private void playbackFile(object file)
        {
            try
            {
                // Entries come from Stop_Click as "duration    path", so text after the first four
                // spaces is the path; for "00:01:05    <path>" IndexOf gives 8 and Substring(12)
                // yields the path. A plain path with no such gap passes through unchanged.
                var mediaFile = ((string)file);
                if (mediaFile.IndexOf("    ") > 0)
                    mediaFile = mediaFile.Substring(mediaFile.IndexOf("    ") + 4);
                if (mediaFile != null)
                {
                    // Launches the player on a separate task so Process.Start does not hold up the
                    // UI thread; failures there are only written to the console.
                    new Task(() =>
                    {
                        try
                        {
                            var media = "Explorer";
                            // The configured player is used only if it is set and the file exists;
                            // otherwise Explorer is started with the path.
                            if (!string.IsNullOrEmpty(Properties.Settings.Default.DefaultMediaPlayerPath) && File.Exists(Properties.Settings.Default.DefaultMediaPlayerPath))
                                media = Properties.Settings.Default.DefaultMediaPlayerPath;
                            // Quotes the path because recording names contain a space from the
                            // "yyyy-MM-dd HH-mm-ss" pattern.
                            Process.Start(media, "\"" + mediaFile + "\"");
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Error trying to launch file " + mediaFile);
                        }
                    }).Start();                    
                }
            }
            catch (Exception)
            {
                // An argument that is not a string, or a null one reaching IndexOf, lands here and
                // nothing is launched.
                Console.WriteLine("Error when trying to open the solicited file...");
                return;                
            }
            
        }

        private void Stop_Click()
        {
            // The wait cursor stays on until the session calls are issued and the state is reset
            // at the end.
            Mouse.OverrideCursor = Cursors.Wait;
            statusText = Properties.Resources.Stopped;
            // Setting Stopped first re-enables the start command and disables stop.
            recordState = recordingState.Stopped;
            // The entry uses TimeSpan formatting of the elapsed count: 65 seconds gives
            // "00:01:05", then four spaces and the file path, which playbackFile relies on.
            recordingsList.Insert(0, TimeSpan.FromSeconds(_secondsElapsed).ToString() + "    " + mFilename);
            selectedIndexFromRecordingsList = 0;
            // The timer is dropped so a new one can be created by the next successful start.
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
                _progressTimer = null;
            }
            _secondsElapsed = 0;

            // Only a session that reached Started is stopped and closed here; a failed start
            // already closed its session or never made one.
            if (mState != State.Stopped)
            {
                mState = State.Stopped;
                mISession?.stopSessionAsync();
                mISession?.closeSessionAsync();
                mISession = null;
            }

            Mouse.OverrideCursor = null;
        }

        //Methods
        private void UpdateProgress()
        {
            // TimeSpan.ToString gives "hh:mm:ss", with a leading day count once a recording passes
            // 24 hours.
            TimeStampText = TimeSpan.FromSeconds(_secondsElapsed).ToString();
        }

        private void _progressTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the dispatcher thread, so the counter and TimeStampText are changed on the
            // UI thread.
            _secondsElapsed++;
            UpdateProgress();
        }

        /// <summary>
        /// async void because it is called from the command; every failure path has to reset
        /// recordState itself, which the catch block does.
        /// </summary>
        private async void Start_Click(object sender)
        {
            try
            {
                // Stops before any state change, so the start command stays enabled after a bad
                // folder.
                if (!Directory.Exists(defaultSavePath))
                {
                    MessageBox.Show(Properties.Resources.InvalidDirectory, Properties.Resources.SettingsError, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;    
                }
                // Set before the first await so the start command is disabled while the pipeline
                // is built.
                recordState = recordingState.Started;
                Mouse.OverrideCursor = Cursors.Wait;
                statusText = Properties.Resources.Starting;

                DateTime time = DateTime.Now;
                // Hyphens are used for the time because colons are not allowed in Windows file
                // names.
                string filename = time.ToString("yyyy-MM-dd HH-mm-ss");
                // Fills mFilename and mFileSinkFactory, which getOutputNodes needs; its return
                // value is not used here.
                await setFileName(filename);
                var CompressedMediaTypeList = new List<dynamic>();
                // Null when any video selection is missing, an attribute fails to parse, or the
                // index is negative; video is then left out of the file.
                dynamic lCompressedMediaType = await getCompressedMediaType(selectedVideoSource, selectedVideoStreamSource, selectedVideoSourceMediaType, selectedVideoEncoder, selectedVideoEncodingMode, selectedVideoCompressedMediaTypeIndex);
                if (lCompressedMediaType != null)
                    CompressedMediaTypeList.Add(lCompressedMediaType);

                // Audio is only added when enabled and its compressed type could be built.
                if (recordAudio)
                {
                    dynamic lAudioCompressedMediaType = await getCompressedMediaType(selectedAudioSource, selectedAudioSream, selectedAudioMediaType, selectedAudioEncoder, selectedAudioEncodingMode, selectedAudioCompressedMediaTypeIndex);
                    if (lAudioCompressedMediaType != null)
                        CompressedMediaTypeList.Add(lAudioCompressedMediaType);
                }

                // The file sink returns output nodes in the order of the compressed types, so
                // video (if present) comes first and audio second.
                var lOutputNodes = await getOutputNodes(CompressedMediaTypeList);

                // Null or empty means no stream could be set up, which is reported as a settings
                // error.
                if (lOutputNodes?.Count > 0)
                {
                    // Walks the output nodes in the same order they were requested; with no video
                    // the index stays 0 and audio takes the first node.
                    int lOutputNodeIndex = 0;
                    var lResultList = new List<dynamic>();

                    //Create standard video - with Preview
                    if (lCompressedMediaType != null)
                    {
                        dynamic lPreviewRenderNode = null;

                        // The preview renderer is only created when requested; a null node makes
                        // getSourceNode connect the encoder directly.
                        if (showPreview)
                            lPreviewRenderNode = await mEVRMultiSinkFactory.createOutputNodeAsync(EVRDisplayHandle);

                        // Video takes output node 0 and moves the index on, leaving the next node
                        // for audio.
                        dynamic lNodeVideo = await getSourceNode(selectedVideoSource, selectedVideoStreamSource, selectedVideoSourceMediaType, selectedVideoEncoder, selectedVideoEncodingMode, selectedVideoCompressedMediaTypeIndex, lPreviewRenderNode, lOutputNodes[lOutputNodeIndex++]);

                        if (lResultList != null)
                            lResultList.Add(lNodeVideo);
                    }

                    //Create Audio (when its compressed type was obtained: an output node is left for it)
                    if (recordAudio && lOutputNodeIndex < lOutputNodes.Count)
                    {
                        var lNodeAudio = await getSourceNode(selectedAudioSource, selectedAudioSream, selectedAudioMediaType, selectedAudioEncoder, selectedAudioEncodingMode, selectedAudioCompressedMediaTypeIndex, null, lOutputNodes[lOutputNodeIndex++]);
                        if (lResultList != null)
                            lResultList.Add(lNodeAudio);
                    }                    

                    // The session is built from every source node collected above.
                    mISession = await mISessionControl.createSessionAsync(lResultList.ToArray());
                    if (mISession != null)
                    {
                        // The timer starts only after the session has actually started; a false
                        // result closes the session and sets recordState back to Stopped.
                        if (await mISession.startSessionAsync(0L, Guid.Empty))
                        {
                            mState = State.Started;
                            statusText = Properties.Resources.Recording;

                            // A new timer per recording; Stop_Click stops it and clears the
                            // reference.
                            _progressTimer = new DispatcherTimer();
                            _progressTimer.Tick += _progressTimer_Tick;
                            _progressTimer.Interval = TimeSpan.FromSeconds(1);
                            _progressTimer.Start();
                        }
                        else
                        {
                            // The session is closed before the reference is dropped so the proxy
                            // releases it.
                            await mISession.closeSessionAsync();
                            mISession = null;
                            statusText = Properties.Resources.SettingsError;
                            recordState = recordingState.Stopped;
                        }
                    }
                    else
                    {
                        // A null session means the source nodes could not be joined into a
                        // session.
                        statusText = Properties.Resources.SettingsError;
                        recordState = recordingState.Stopped;
                    }
                    lResultList = null;
                }
                else
                {
                    // No output nodes were created, so nothing is recorded and start is enabled
                    // again.
                    recordState = recordingState.Stopped;
                    statusText = Properties.Resources.SettingsError;
                }

                // Cleared on every path that reaches here, including the failure branches.
                Mouse.OverrideCursor = null;
            }
            catch (Exception)
            {
                // Any exception during setup, such as a malformed GUID in setFileName, resets the
                // state so start is enabled again.
                recordState = recordingState.Stopped;
                statusText = Properties.Resources.SettingsError;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns an empty list instead of null when there is nothing to record, no file sink
        /// factory, or no file name, so the caller only has to check Count.
        /// </summary>
        private async Task<List<dynamic>> getOutputNodes(List<dynamic> aCompressedMediaTypeList)
        {
            var lresult = new List<dynamic>();
            if (aCompressedMediaTypeList != null && aCompressedMediaTypeList.Count > 0 && mFileSinkFactory != null && !string.IsNullOrEmpty(mFilename))
                lresult = await mFileSinkFactory.createOutputNodesAsync(aCompressedMediaTypeList, mFilename);
            return lresult;
        }

        /// <summary>
        /// Walks the chosen source, stream, media type, encoder and mode nodes down to the
        /// encoder's compressed media type; any missing node, attribute or failed parse returns
        /// null instead of throwing.
        /// </summary>
        private async Task<dynamic> getCompressedMediaType(XmlNode aSourceNode, XmlNode aStreamNode, XmlNode aMediaTypeNode, XmlNode aEncoderNode, XmlNode aEncoderModeNode, int aCompressedMediaTypeIndex)
        {
            dynamic lresult = null;
            // A negative compressed-type index means no choice was made, so the stream is skipped.
            if (aCompressedMediaTypeIndex >= 0 && aSourceNode != null && aStreamNode != null && aMediaTypeNode != null && aEncoderNode != null && aEncoderModeNode != null)
            {
                var lCLSIDEncoderAttr = aEncoderNode.Attributes["CLSID"];
                Guid lCLSIDEncoder;
                if (lCLSIDEncoderAttr != null && Guid.TryParse(lCLSIDEncoderAttr.Value, out lCLSIDEncoder))
                {
                    var lCLSIDEncoderModeAttr = aEncoderModeNode.Attributes["GUID"];
                    Guid lCLSIDEncoderMode;
                    if (lCLSIDEncoderModeAttr != null && Guid.TryParse(lCLSIDEncoderModeAttr.Value, out lCLSIDEncoderMode))
                    {
                        if (aSourceNode != null)
                        {
                            // Matches either the video capture or the audio capture symbolic link,
                            // so the same method serves both kinds of source.
                            var lSymboliLinkNode = aSourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value");
                            if (lSymboliLinkNode != null)
                            {
                                string lSymbolicLink = lSymboliLinkNode.Value;
                                if (aStreamNode != null)
                                {
                                    // The stream and media type indexes are read from each node's
                                    // Index attribute and must parse as uint.
                                    var lStreamIndexAttr = aStreamNode.SelectSingleNode("@Index");
                                    if (lStreamIndexAttr != null)
                                    {
                                        uint lStreamIndex = 0;
                                        if (uint.TryParse(lStreamIndexAttr.Value, out lStreamIndex))
                                        {
                                            if (aMediaTypeNode != null)
                                            {
                                                var lMediaTypeIndexAttr = aMediaTypeNode.SelectSingleNode("@Index");
                                                if (lMediaTypeIndexAttr != null)
                                                {
                                                    uint lMediaTypeIndex = 0;
                                                    if (uint.TryParse(lMediaTypeIndexAttr.Value, out lMediaTypeIndex))
                                                    {
                                                        // Asks the source for the exact media type at that
                                                        // stream and index, which is the input the encoder
                                                        // is configured for.
                                                        var lSourceMediaType = await mSourceControl.getSourceOutputMediaTypeAsync(lSymbolicLink, lStreamIndex, lMediaTypeIndex);
                                                        if (lSourceMediaType != null)
                                                        {
                                                            var lEncoderFactoryAsync = await mEncoderControl.createEncoderNodeFactoryAsync(lCLSIDEncoder);

                                                            if (lEncoderFactoryAsync != null)
                                                            {
                                                                // The compressed type is produced from the source
                                                                // type, encoder mode, quality and the chosen index.
                                                                lresult = await lEncoderFactoryAsync.createCompressedMediaTypeAsync(lSourceMediaType, lCLSIDEncoderMode, (uint)CompressionQuality, (uint)aCompressedMediaTypeIndex);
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
                    }
                }
            }
            return lresult;
        }

        /// <summary>
        /// Builds the output path from defaultSavePath, the timestamp name and the lower-cased
        /// Value attribute, then creates the file sink factory for the GUID attribute. If the node
        /// or an attribute is missing, the fields keep their earlier values.
        /// </summary>
        private async Task<IFileSinkFactoryAsync> setFileName(string fileName)
        {
            XmlNode node = selectedFileFormat;
            if (node != null)
            {
                var attrFileExtension = node.Attributes["Value"];
                if (attrFileExtension != null)
                {
                    // For a Value of "MP4" and name N the path becomes defaultSavePath\N.mp4.
                    mFilename = Path.Combine(defaultSavePath, fileName + "." + attrFileExtension.Value.ToLower());

                    var attrGuid = node.Attributes["GUID"];
                    if (attrGuid != null)
                    {
                        // Guid.Parse throws on a malformed GUID, which ends Start_Click in its
                        // catch block.
                        mFileSinkFactory = await mSinkControl.createFileSinkFactoryAsync(Guid.Parse(attrGuid.Value));
                    }
                }
            }
            return mFileSinkFactory;
        }

        /// <summary>
        /// Returns -1 while a recording runs or when any control or factory cannot be created, and
        /// 0 once the three XML providers are loaded.
        /// </summary>
        public async Task<int> initCaptureControl()
        {
            if (recordState == recordingState.Started)
                return -1;

            try
            {
                // A constructor exception is swallowed; the null check that follows turns it into
                // the -1 result.
                mCaptureManager = new CaptureManager();
            }
            catch (Exception)
            {
            }

            if (mCaptureManager == null)
                return -1;
            mSourceControl = await mCaptureManager.createSourceControlAsync();
            if (mSourceControl == null)
                return -1;
            mEncoderControl = await mCaptureManager.createEncoderControlAsync();
            if (mEncoderControl == null)
                return -1;
            mSinkControl = await mCaptureManager.createSinkControlAsync();
            if (mSinkControl == null)
                return -1;
            mISessionControl = await mCaptureManager.createSessionControlAsync();
            if (mISessionControl == null)
                return -1;
            mStreamControl = await mCaptureManager.createStreamControlAsync();
            if (mStreamControl == null)
                return -1;
            // The stream control has to exist before the spreader factory can be created from it.
            mSpreaderNodeFactory = await mStreamControl.createSpreaderNodeFactoryAsync();
            if (mSpreaderNodeFactory == null)
                return -1;
            // The EVR factory comes from the sink control and produces the preview renderer nodes.
            mEVRMultiSinkFactory = await mSinkControl.createEVRSinkFactoryAsync(Guid.Empty);
            if (mEVRMultiSinkFactory == null)
                return -1;

            xmlSources = new System.Windows.Data.XmlDataProvider();
            if (xmlSources == null)
                return -1;
            var doc = new XmlDocument();
            var lxmldoc = await mCaptureManager.getCollectionOfSourcesAsync();
            // Parsing runs on the thread pool; the document is assigned back after the await.
            await Task.Run(() => doc.LoadXml(lxmldoc));
            xmlSources.Document = doc;

            xmlEncoders = new XmlDataProvider();
            if (xmlEncoders == null)
                return -1;
            doc = new XmlDocument();
            lxmldoc = await mCaptureManager.getCollectionOfEncodersAsync();
            await Task.Run(() => doc.LoadXml(lxmldoc));
            xmlEncoders.Document = doc;

            // The sink list feeds the container type provider that selectedFileFormat is chosen
            // from.
            lxmldoc = await mCaptureManager.getCollectionOfSinksAsync();

            xmlXmlContainerTypeProvider = new XmlDataProvider();
            if (xmlXmlContainerTypeProvider == null)
                return -1;
            doc = new XmlDocument();
            await Task.Run(() => doc.LoadXml(lxmldoc));
            xmlXmlContainerTypeProvider.Document = doc;

            // Raises the priority of the whole process, not only the capture work.
            Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.RealTime;

            return 0;
        }

        /// <summary>
        /// Repeats the checks of getCompressedMediaType, then builds the chain from the output end
        /// back to the source: encoder node bound to the file output node, an optional spreader
        /// feeding preview and encoder, then the source node connected to that downstream node.
        /// </summary>
        private async Task<dynamic> getSourceNode(XmlNode aSourceNode, XmlNode aStreamNode, XmlNode aMediaTypeNode, XmlNode aEncoderNode, XmlNode aEncoderModeNode, int aCompressedMediaTypeIndex
            , dynamic PreviewRenderNode, dynamic aOutputNode)
        {
            dynamic lresult = null;
            // Same preconditions as getCompressedMediaType, so a stream that produced a compressed
            // type also produces a source node here.
            if (aCompressedMediaTypeIndex >= 0 && aSourceNode != null && aStreamNode != null && aMediaTypeNode != null && aEncoderNode != null && aEncoderModeNode != null)
            {
                var lCLSIDEncoderAttr = aEncoderNode.Attributes["CLSID"];
                Guid lCLSIDEncoder;
                if (lCLSIDEncoderAttr != null && Guid.TryParse(lCLSIDEncoderAttr.Value, out lCLSIDEncoder))
                {
                    var lCLSIDEncoderModeAttr = aEncoderModeNode.Attributes["GUID"];
                    Guid lCLSIDEncoderMode;
                    if (lCLSIDEncoderModeAttr != null && Guid.TryParse(lCLSIDEncoderModeAttr.Value, out lCLSIDEncoderMode))
                    {
                        if (aSourceNode != null)
                        {
                            var lSymboliLinkNode = aSourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value");
                            if (lSymboliLinkNode != null)
                            {
                                string lSymbolicLink = lSymboliLinkNode.Value;
                                if (aStreamNode != null)
                                {
                                    var lStreamIndexAttr = aStreamNode.SelectSingleNode("@Index");
                                    if (lStreamIndexAttr != null)
                                    {
                                        uint lStreamIndex = 0;
                                        if (uint.TryParse(lStreamIndexAttr.Value, out lStreamIndex))
                                        {
                                            if (aMediaTypeNode != null)
                                            {
                                                var lMediaTypeIndexAttr = aMediaTypeNode.SelectSingleNode("@Index");
                                                if (lMediaTypeIndexAttr != null)
                                                {
                                                    uint lMediaTypeIndex = 0;
                                                    if (uint.TryParse(lMediaTypeIndexAttr.Value, out lMediaTypeIndex))
                                                    {
                                                        var lSourceMediaType = await mSourceControl.getSourceOutputMediaTypeAsync(lSymbolicLink, lStreamIndex, lMediaTypeIndex);
                                                        if (lSourceMediaType != null)
                                                        {
                                                            var lEncoderFactoryAsync = await mEncoderControl.createEncoderNodeFactoryAsync(lCLSIDEncoder);
                                                            if (lEncoderFactoryAsync != null)
                                                            {
                                                                // The encoder is created with the same mode, quality
                                                                // and index as in getCompressedMediaType, so it
                                                                // matches the output node made for that compressed
                                                                // type.
                                                                var lEncoderNode = await lEncoderFactoryAsync.createEncoderNodeAsync(lSourceMediaType, lCLSIDEncoderMode, (uint)CompressionQuality, (uint)aCompressedMediaTypeIndex, aOutputNode);
                                                                // Warning: if this is an audio branch the preview node must be null
                                                                var lDownstream = lEncoderNode;
                                                                // With a preview node, a spreader sends each sample
                                                                // to both the renderer and the encoder; without one
                                                                // the source feeds the encoder alone.
                                                                if (PreviewRenderNode != null)
                                                                {
                                                                    var lDownstreamNodes = new List<dynamic>();
                                                                    lDownstreamNodes.Add(PreviewRenderNode);
                                                                    lDownstreamNodes.Add(lEncoderNode);
                                                                    lDownstream = await mSpreaderNodeFactory.createSpreaderNodeAsync(lDownstreamNodes);
                                                                }
                                                                //Add some cursor feedback
                                                                var lSymLink = lSymbolicLink + " --options=" + "<?xml version='1.0' encoding='UTF-8'?><Options><Option Type='Cursor' Visiblity='True'><Option.Extensions><Extension Type='BackImage' Height='100' Width='100' Fill='0x7055ff55' /></Option.Extensions></Option></Options>";
                                                                // The downstream node must exist before this call
                                                                // because the source is created already connected to
                                                                // it.
                                                                lresult = await mSourceControl.createSourceNodeWithDownStreamConnectionAsync(lSymLink, lStreamIndex, lMediaTypeIndex, lDownstream);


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
                    }
                }
            }
            return lresult;
        }

        /// <summary>
        /// Builds a new delegate on each call; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        private Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => this.PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Session state, checked by Stop_Click; it is separate from the command state in
        /// recordingState.
        /// </summary>
        private enum State
        {
            Stopped,
            Started,
            Paused
        }

        /// <summary>
        /// Command state: Start_Click and Stop_Click set it, and the commands' CanExecute reads it.
        /// </summary>
        private enum recordingState
        {
            Started,
            Stopped,
            Error
        }
    }
}
