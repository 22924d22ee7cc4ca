/*
 * Drives a screen-recording view. It loads the capture library and publishes its lists of sources,
 * encoders and sinks as XML for binding. On Start it builds a capture session that writes the
 * chosen display, and optionally audio, to a file named by the current time in the save folder.
 * initCaptureControl must finish before any recording starts, because every graph-building step
 * uses the controls it creates. Start_Click gets compressed types, turns them into file output
 * nodes, wires each source to its node through encoder, spreader and preview nodes, starts the
 * session and runs a one-second timer until Stop_Click closes it. The screen region comes from the
 * static AreaWindow.mSelectedRegion, which both area and window selection write.
 */
using CaptureManagerToCSharpProxy;
using CaptureManagerToCSharpProxy.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Xml;
using System.Drawing;
using aTubeCatcher.Views;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;


namespace aTubeCatcher.ViewModels
{
    /// <summary>
    /// Bindable state for the recorder view. Every public property setter hands its field, the new
    /// value and RaisePropertyChanged's callback to MutateVerbose so that bindings refresh. The
    /// commands' can-execute predicates read recordState, capturingWindowRunning and
    /// windowAreaCapture, so those fields also decide which buttons are enabled.
    /// </summary>
    class ScreenRecorderViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Root of the capture library. It stays null when loading fails in initCaptureControl.
        /// Every other control and factory field is created from it or from one of its controls.
        /// </summary>
        private CaptureManager mCaptureManager;
        /// <summary>
        /// Creates the session from the list of source nodes that Start_Click builds.
        /// </summary>
        private ISessionControlAsync mISessionControl;
        /// <summary>
        /// Session of the recording in progress. It is set only after createSessionAsync returns.
        /// It is cleared again by Stop_Click, or by Start_Click when starting fails.
        /// </summary>
        private ISessionAsync mISession;
        /// <summary>
        /// Used at init to get the EVR renderer factory, and again on every setFileName call to get
        /// a file sink factory for the chosen container.
        /// </summary>
        private ISinkControlAsync mSinkControl;        
        /// <summary>
        /// Window handle the preview renderer draws into. It is public so the view can supply it.
        /// Start_Click reads it only when showPreview is true.
        /// </summary>
        public IntPtr EVRDisplayHandle;
        /// <summary>
        /// Turns a symbolic link, stream index and media type index into a source media type. It
        /// also builds the source node at the head of each chain.
        /// </summary>
        public ISourceControlAsync mSourceControl;
        /// <summary>
        /// Hands out encoder node factories by CLSID to both getCompressedMediaType and
        /// getSourceNode.
        /// </summary>
        public IEncoderControlAsync mEncoderControl;
        /// <summary>
        /// Time limit in seconds taken from the start dialog. A value of 0 means record until
        /// stopped. A positive value makes the display count down and makes the timer stop the
        /// recording by itself.
        /// </summary>
        private int MaxRecordTime;

        /// <summary>
        /// Replaced by setFileName each time Start runs. getOutputNodes returns an empty list while
        /// it is null.
        /// </summary>
        private IFileSinkFactoryAsync mFileSinkFactory;
        /// <summary>
        /// Kept only to create the spreader node factory.
        /// </summary>
        private IStreamControlAsync mStreamControl;
        /// <summary>
        /// Makes the node that feeds one video stream to both the preview renderer and the encoder.
        /// </summary>
        private ISpreaderNodeFactoryAsync mSpreaderNodeFactory;
        /// <summary>
        /// Created at init with an empty GUID. It gives the preview output node bound to
        /// EVRDisplayHandle.
        /// </summary>
        private IEVRSinkFactoryAsync mEVRMultiSinkFactory;
        /// <summary>
        /// Whether a session was started. Stop_Click stops and closes mISession only when this is
        /// not Stopped. A second stop, or a stop after a failed start, therefore makes no session
        /// calls.
        /// </summary>
        private State mState;

        /// <summary>
        /// Full output path: the save folder, the timestamp name and the container extension. It is
        /// set by setFileName and written into the recordings list by Stop_Click.
        /// </summary>
        private string mFilename;
        /// <summary>
        /// Non-null only while the area dialog is open. This disables the selectArea command so
        /// only one dialog can be shown.
        /// </summary>
        private AreaWindow windowAreaCapture;

        /// <summary>
        /// Created for each successful start, then stopped and dropped by Stop_Click.
        /// </summary>
        DispatcherTimer _progressTimer;
        /// <summary>
        /// Seconds recorded so far. Stop_Click writes it into the list entry and only then resets
        /// it to 0.
        /// </summary>
        int _secondsElapsed;
        bool _enableIndeterminateProgressar;

        #region Public properties
        /// <summary>
        /// True while a recording runs. It is turned off on stop and on each failed start path that
        /// has output nodes to report.
        /// </summary>
        public bool enableIndeterminateProgressbar
        {
            get { return _enableIndeterminateProgressar; }
            set { this.MutateVerbose(ref _enableIndeterminateProgressar, value, RaisePropertyChanged(), nameof(enableIndeterminateProgressbar)); }
        }



        System.Windows.Data.XmlDataProvider _xmlSources;
        /// <summary>
        /// Source list XML from getCollectionOfSourcesAsync, loaded in initCaptureControl and
        /// published for binding.
        /// </summary>
        public XmlDataProvider xmlSources
        {
            get { return _xmlSources; }
            set { this.MutateVerbose(ref _xmlSources, value, RaisePropertyChanged(), nameof(xmlSources)); }
        }

        System.Windows.Data.XmlDataProvider _xmlEncoderModeProvider;
        public XmlDataProvider xmlEncoderModeProvider
        {
            get { return _xmlEncoderModeProvider; }
            set { this.MutateVerbose(ref _xmlEncoderModeProvider, value, RaisePropertyChanged(), nameof(xmlEncoderModeProvider)); }
        }

        System.Windows.Data.XmlDataProvider _xmlEncoders;
        /// <summary>
        /// Encoder list XML from getCollectionOfEncodersAsync, loaded in initCaptureControl for
        /// binding.
        /// </summary>
        public XmlDataProvider xmlEncoders
        {
            get { return _xmlEncoders; }
            set { this.MutateVerbose(ref _xmlEncoders, value, RaisePropertyChanged(), nameof(xmlEncoders)); }
        }

        System.Windows.Data.XmlDataProvider _xmlXmlContainerTypeProvider;
        /// <summary>
        /// Sink list XML from getCollectionOfSinksAsync. setFileName reads two attributes of the
        /// selected entry: Value becomes the file extension and GUID identifies the file sink
        /// factory.
        /// </summary>
        public XmlDataProvider xmlXmlContainerTypeProvider
        {
            get { return _xmlXmlContainerTypeProvider; }
            set { this.MutateVerbose(ref _xmlXmlContainerTypeProvider, value, RaisePropertyChanged(), nameof(xmlXmlContainerTypeProvider)); }
        }


        /// <summary>
        /// Elapsed or remaining recording time, as text from TimeSpan.ToString such as 00:01:05.
        /// </summary>
        string _TimeStampText;
        /// <summary>
        /// Appends " --options=" and an Options XML block to a source's symbolic link, carrying the
        /// cursor overlay and the clip rectangle. Example: captureMouse off, fullScreen off and a
        /// region at 100,50 sized 640x480 give the link followed by one Clip option with Left='100'
        /// Top='50' Height='480' Width='640'. With neither option the block is still appended,
        /// holding an empty Options element. Both chain builders call this for audio links as well
        /// as video ones.
        /// </summary>
        public string getScreenCaptureSymbolicLink(string aSymbolicLink)
        {
            String info = " --options=";
            info += "<?xml version='1.0' encoding='UTF-8'?>";
            info += "<Options>";
            // Adds a cursor option whose extension is a 100 by 100 back image. The Temp_Shape
            // placeholder is replaced by Ellipse before the option is appended.
            if (this.captureMouse)
            {
                String attribute = "<Option Type='Cursor' Visiblity='True'>" +
                "<Option.Extensions>" +
                "<Extension Type='BackImage' Height='100' Width='100' Fill='0x7055ff55' Shape='Temp_Shape' />" +
                "</Option.Extensions>" +
                "</Option>";
                info += attribute.Replace("Temp_Shape", "Ellipse");
            }

            // Clipping applies only outside full-screen mode and only when a region was chosen.
            // The region lives in AreaWindow's static field, so it carries over between recordings
            // until replaced. The int casts truncate any fractional coordinates.
            if(!this.fullScreen && !AreaWindow.mSelectedRegion.IsEmpty)
            {
                Int32 lX = (Int32)AreaWindow.mSelectedRegion.Left;
                Int32 lY = (Int32)AreaWindow.mSelectedRegion.Top;
                Int32 lwidth = (Int32)AreaWindow.mSelectedRegion.Width;
                Int32 lheight = (Int32)AreaWindow.mSelectedRegion.Height;
                String attribute = "<Option Type='Temp_Type'>"+
                                   "<Option.Extensions>"+
                                   "<Extension Left='Temp_Left' Top='Temp_Top' Height='Temp_Height' Width='Temp_Width'/>"+
                                   "</Option.Extensions>"+
                                   "</Option>";
                info += attribute.Replace("Temp_Type", "Clip").Replace("Temp_Left",lX.ToString()).Replace("Temp_Top", lY.ToString()).Replace("Temp_Height", lheight.ToString()).Replace("Temp_Width",lwidth.ToString()); ;
            }            
            
            
            info += "</Options>";
            
            return aSymbolicLink + info;
        }

        /// <summary>
        /// Shows each log message from the capture library in a message box.
        /// </summary>
        private void LogManager_WriteDelegateEvent(string aMessage)
        {
            System.Windows.MessageBox.Show(aMessage);
            
      
        }




        /// <summary>
        /// Loads the capture library and creates the controls and factories one after another,
        /// since each later one comes from an earlier one. It returns -1 at the first null. It then
        /// parses the source, encoder and sink lists into XmlDataProviders for binding and returns
        /// 0.
        /// </summary>
        public async Task<int> initCaptureControl()
        {
            string dllPath;
            try
            {
                // Prefers the library bundled for the process bitness, under Resource\CMLib\x64 or
                // x86. If that file is absent, the parameterless constructor is used. An exception
                // leaves mCaptureManager null, which the check below turns into -1.
                dllPath = App.AppBaseDir();
                if (Environment.Is64BitProcess) { dllPath = Path.Combine(dllPath, @"Resource\CMLib\x64"); }
                else                            { dllPath = Path.Combine(dllPath, @"Resource\CMLib\x86"); }

                dllPath = Path.Combine(dllPath, @"CaptureManager.dll");

                if (File.Exists(dllPath)) { mCaptureManager = new CaptureManager(dllPath); }
                else                      { mCaptureManager = new CaptureManager(); }


            }
                catch (Exception) { }

            // Subscribed before the null check, so it is attached whether or not the library
            // loaded.
            LogManager.getInstance().WriteDelegateEvent += LogManager_WriteDelegateEvent;


            if (mCaptureManager == null) { return -1; }

            mSourceControl = await mCaptureManager.createSourceControlAsync();
            if (mSourceControl == null) { return -1; }

            mEncoderControl = await mCaptureManager.createEncoderControlAsync();
            if (mEncoderControl == null) { return -1; }

            mSinkControl = await mCaptureManager.createSinkControlAsync();
            if (mSinkControl == null) { return -1; }

            mISessionControl = await mCaptureManager.createSessionControlAsync();
            if (mISessionControl == null) { return -1; }

            mStreamControl = await mCaptureManager.createStreamControlAsync();
            if (mStreamControl == null) { return -1; }

            mSpreaderNodeFactory = await mStreamControl.createSpreaderNodeFactoryAsync();
            if (mSpreaderNodeFactory == null) { return -1; }

            mEVRMultiSinkFactory = await mSinkControl.createEVRSinkFactoryAsync(System.Guid.Empty);
            if (mEVRMultiSinkFactory == null) { return -1; }

            System.Windows.Data.XmlDataProvider lXmlDataProvider;
            
            lXmlDataProvider = new System.Windows.Data.XmlDataProvider();
            if (lXmlDataProvider == null) { return -1; }

            XmlDocument doc = new XmlDocument();
            // Each list arrives as an XML string and is parsed on a worker thread. Each provider
            // is published only after its document is set, so bindings never see a half-filled
            // provider.
            String lxmldoc = await mCaptureManager.getCollectionOfSourcesAsync();
            await Task.Run(() => { doc.LoadXml(lxmldoc); });
            lXmlDataProvider.Document = doc;
            xmlSources = lXmlDataProvider;


            lXmlDataProvider = new System.Windows.Data.XmlDataProvider();
            if (lXmlDataProvider == null) { return -1; }
            doc = new XmlDocument();
            lxmldoc = await mCaptureManager.getCollectionOfEncodersAsync();
            await Task.Run(() => { doc.LoadXml(lxmldoc); });
            lXmlDataProvider.Document = doc;


            xmlEncoders = lXmlDataProvider;


            lxmldoc = await mCaptureManager.getCollectionOfSinksAsync();
            lXmlDataProvider = new System.Windows.Data.XmlDataProvider();
            if (lXmlDataProvider == null) { return -1; }
            doc = new XmlDocument();
            await Task.Run(() => { doc.LoadXml(lxmldoc); });
            lXmlDataProvider.Document = doc;
            xmlXmlContainerTypeProvider = lXmlDataProvider;

            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;

            return 0;
        }

        /// <summary>
        /// Entries are a duration such as 00:01:05, four spaces, then the file path, newest first.
        /// playbackFile cuts off everything up to those four spaces to get the path.
        /// </summary>
        public ObservableCollection<string> recordingsList { set; get; }

        /// <summary>
        /// Start is allowed only in Stopped and stop only in Started, through the predicates in
        /// createRelayCommands.
        /// </summary>
        recordingState recordState = recordingState.Stopped;

        /// <summary>
        /// Sets the defaults before any binding reads them. Preview and audio are on, the first
        /// compressed type is chosen for video and audio, quality is 50, the first display is
        /// chosen, and the save folder comes from settings. The constructor then follows later
        /// changes to that setting through the settings' PropertyChanged event.
        /// </summary>
        public ScreenRecorderViewModel()
        {
            recordingsList = new ObservableCollection<string>();
            showPreview = true;
            selectedVideoCompressedMediaTypeIndex = 0;
            selectedAudioCompressedMediaTypeIndex = 0;
            selectedIndexFromRecordingsList = 0;
            CompressionQuality = 50; //default quality 50%
            createRelayCommands();

            recordAudio = true;
            TimeStampText = "00:00:00";

     
            defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;
            selectedDisplayIndex = 0; //select the primary screen by default
        }

        /// <summary>
        /// Keeps defaultSavePath in step when the library path setting changes elsewhere. Other
        /// settings are ignored.
        /// </summary>
        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MyLibraryPath")
            {
                defaultSavePath = Properties.Settings.Default.MyLibraryPath;
            }
        }



        public string TimeStampText
        {
            get { return _TimeStampText; }
            set
            {
                this.MutateVerbose(ref _TimeStampText, value, RaisePropertyChanged(), nameof(TimeStampText));
            }
        }


        /// <summary>
        /// Builds the view's commands. Window picking is blocked while a pick loop runs and area
        /// picking while its dialog is open. Start is enabled only while Stopped and stop only
        /// while Started. Playback is always enabled.
        /// </summary>
        void createRelayCommands()
        {
            selectWindow = new RelayCommand(arg => { screenSourceWindowSelect(); }, arg => !capturingWindowRunning);
            selectArea = new RelayCommand(arg => { screenAreaSelect(); }, arg => windowAreaCapture == null);
            startRecording = new RelayCommand(arg => { Start_Click(arg); }, arg => recordState == recordingState.Stopped);

            stopRecording = new RelayCommand(arg => { Stop_Click(); }, arg => recordState == recordingState.Started);
            playbackRecording = new RelayCommand(arg => { playbackFile(arg); }, arg => true);
            
        }

        public RelayCommand playbackRecording { get; set; }
        public RelayCommand stopRecording { get; set; }

        public RelayCommand startRecording { get; set; }

        public RelayCommand selectWindow { get; set; }

        public RelayCommand selectArea { get; set; }


        private XmlNode _selectedVideoStreamSource;
        /// <summary>
        /// Passed as the video stream node. Its Index attribute selects the source stream.
        /// </summary>
        public XmlNode selectedVideoStreamSource
        {
            get { return _selectedVideoStreamSource; }
            set { this.MutateVerbose(ref _selectedVideoStreamSource, value, RaisePropertyChanged(), nameof(selectedVideoStreamSource)); }
        }

        private XmlNode _selectedVideoSourceMediaType;
        /// <summary>
        /// Its Index attribute selects the source's output media type for video.
        /// </summary>
        public XmlNode selectedVideoSourceMediaType
        {
            get { return _selectedVideoSourceMediaType; }
            set { this.MutateVerbose(ref _selectedVideoSourceMediaType, value, RaisePropertyChanged(), nameof(selectedVideoSourceMediaType)); }
        }

        private XmlNode _selectedVideoEncoder;
        /// <summary>
        /// Its CLSID attribute selects the video encoder factory.
        /// </summary>
        public XmlNode selectedVideoEncoder
        {
            get { return _selectedVideoEncoder; }
            set { this.MutateVerbose(ref _selectedVideoEncoder, value, RaisePropertyChanged(), nameof(selectedVideoEncoder)); }
        }

        private XmlNode _selectedVideoEncodingMode;
        /// <summary>
        /// Its GUID attribute is the video encoder mode.
        /// </summary>
        public XmlNode selectedVideoEncodingMode
        {
            get { return _selectedVideoEncodingMode; }
            set { this.MutateVerbose(ref _selectedVideoEncodingMode, value, RaisePropertyChanged(), nameof(selectedVideoEncodingMode)); }
        }

        private XmlNode _selectedVideoCompressedMediaType;
        public XmlNode selectedVideoCompressedMediaType
        {
            get { return _selectedVideoCompressedMediaType; }
            set { this.MutateVerbose(ref _selectedVideoCompressedMediaType, value, RaisePropertyChanged(), nameof(selectedVideoCompressedMediaType)); }
        }

        private XmlNode _selectedAudioSource;
        /// <summary>
        /// Passed as the audio source node. It must carry a video or audio capture symbolic link
        /// attribute, or the audio chain yields null.
        /// </summary>
        public XmlNode selectedAudioSource
        {
            get { return _selectedAudioSource; }
            set { this.MutateVerbose(ref _selectedAudioSource, value, RaisePropertyChanged(), nameof(selectedAudioSource)); }
        }

        private XmlNode _selectedAudioSream;
        /// <summary>
        /// Audio stream node; its Index attribute selects the stream.
        /// </summary>
        public XmlNode selectedAudioSream
        {
            get { return _selectedAudioSream; }
            set { this.MutateVerbose(ref _selectedAudioSream, value, RaisePropertyChanged(), nameof(selectedAudioSream)); }
        }

        private XmlNode _selectedAudioMediaType;
        /// <summary>
        /// Audio media type node; its Index attribute selects the source output type.
        /// </summary>
        public XmlNode selectedAudioMediaType
        {
            get { return _selectedAudioMediaType; }
            set { this.MutateVerbose(ref _selectedAudioMediaType, value, RaisePropertyChanged(), nameof(selectedAudioMediaType)); }
        }

        private XmlNode _selectedAudioEncoder;
        /// <summary>
        /// Its CLSID attribute selects the audio encoder factory.
        /// </summary>
        public XmlNode selectedAudioEncoder
        {
            get { return _selectedAudioEncoder; }
            set { this.MutateVerbose(ref _selectedAudioEncoder, value, RaisePropertyChanged(), nameof(selectedAudioEncoder)); }
        }

        private XmlNode _selectedAudioEncodingMode;
        /// <summary>
        /// Its GUID attribute is the audio encoder mode.
        /// </summary>
        public XmlNode selectedAudioEncodingMode
        {
            get { return _selectedAudioEncodingMode; }
            set { this.MutateVerbose(ref _selectedAudioEncodingMode, value, RaisePropertyChanged(), nameof(selectedAudioEncodingMode)); }
        }

        private XmlNode _selectedAudioCompressedMediaType;
        public XmlNode selectedAudioCompressedMediaType
        {
            get { return _selectedAudioCompressedMediaType; }
            set { this.MutateVerbose(ref _selectedAudioCompressedMediaType, value, RaisePropertyChanged(), nameof(selectedAudioCompressedMediaType)); }
        }



        private XmlNode _selectedFileFormat;
        /// <summary>
        /// Container entry from the sink list. Its Value attribute becomes the lower-cased file
        /// extension and its GUID the file sink factory id.
        /// </summary>
        public XmlNode selectedFileFormat
        {
            get { return _selectedFileFormat; }
            set { this.MutateVerbose(ref _selectedFileFormat, value, RaisePropertyChanged(), nameof(selectedFileFormat)); }
        }



        /// <summary>
        /// Opens the AreaWindow modally over the selected display's working area. When it closes,
        /// the region it stored is written into the label, for example 100,50 640x480. Clearing
        /// windowAreaCapture afterwards re-enables the selectArea command. SelectionWindowArea is
        /// only filled once a display has been selected; before that it is an empty rectangle.
        /// </summary>
        void screenAreaSelect()
        {

            windowAreaCapture = new AreaWindow();
            windowAreaCapture.Top = SelectionWindowArea.Top;
            windowAreaCapture.Height = SelectionWindowArea.Height;
            windowAreaCapture.Left = SelectionWindowArea.Left;
            windowAreaCapture.Width = SelectionWindowArea.Width;
            windowAreaCapture.ShowDialog();
            areaToCapture = Properties.Resources.SelectedArea + ": \"" + ((int)AreaWindow.mSelectedRegion.Left).ToString() + "," + ((int)AreaWindow.mSelectedRegion.Top).ToString() + " " + ((int)AreaWindow.mSelectedRegion.Width).ToString() + "x" + ((int)AreaWindow.mSelectedRegion.Height).ToString() + "\"";
            windowAreaCapture = null;
        }

        private int _selectedIndexFromRecordingsList;
        /// <summary>
        /// Highlighted recording. Stop_Click sets it to 0 so the newest entry is selected.
        /// </summary>
        public int selectedIndexFromRecordingsList
        {
            get { return _selectedIndexFromRecordingsList; }
            set { this.MutateVerbose(ref _selectedIndexFromRecordingsList, value, RaisePropertyChanged(), nameof(selectedIndexFromRecordingsList)); }
        }

        private int _CompressionQuality;
        /// <summary>
        /// Percentage passed as the quality to both the compressed type and the encoder node for
        /// each stream. The default is 50.
        /// </summary>
        public int CompressionQuality
        {
            get { return _CompressionQuality; }
            set { this.MutateVerbose(ref _CompressionQuality, value, RaisePropertyChanged(), nameof(CompressionQuality)); }
        }

        private int _selectedDisplayIndex;
        public int selectedDisplayIndex
        {
            get { return _selectedDisplayIndex; }
            set { this.MutateVerbose(ref _selectedDisplayIndex, value, RaisePropertyChanged(), nameof(selectedDisplayIndex)); }
        }

        //save folder
        private string _defaultSavePath;
        /// <summary>
        /// Start_Click refuses to record when this folder does not exist.
        /// </summary>
        public string defaultSavePath
        {
            get { return _defaultSavePath; }
            set { this.MutateVerbose(ref _defaultSavePath, value, RaisePropertyChanged(), nameof(defaultSavePath)); }
        }

        private int _selectedAudioCompressedMediaTypeIndex;
        /// <summary>
        /// Index into the audio encoder's compressed types. A negative value makes both chain
        /// builders return null, which leaves audio out of the recording.
        /// </summary>
        public int selectedAudioCompressedMediaTypeIndex
        {
            get { return _selectedAudioCompressedMediaTypeIndex; }
            set { this.MutateVerbose(ref _selectedAudioCompressedMediaTypeIndex, value, RaisePropertyChanged(), nameof(selectedAudioCompressedMediaTypeIndex)); }
        }

        private int _selectedVideoCompressedMediaTypeIndex;
        /// <summary>
        /// Index into the video encoder's compressed types. A negative value leaves video out, so
        /// only audio is recorded if recordAudio is on.
        /// </summary>
        public int selectedVideoCompressedMediaTypeIndex
        {
            get { return _selectedVideoCompressedMediaTypeIndex; }
            set { this.MutateVerbose(ref _selectedVideoCompressedMediaTypeIndex, value, RaisePropertyChanged(), nameof(selectedVideoCompressedMediaTypeIndex)); }
        }

        private string _errorText;
        public string errorText
        {
            get { return _errorText; }
            set { this.MutateVerbose(ref _errorText, value, RaisePropertyChanged(), nameof(errorText)); }
        }
        private string _statusText;
        /// <summary>
        /// Status label: starting, recording, stopped, or the settings error text.
        /// </summary>
        public string statusText
        {
            get { return _statusText; }
            set { this.MutateVerbose(ref _statusText, value, RaisePropertyChanged(), nameof(statusText)); }
        }

        private XmlNode _selectedDisplay;
        /// <summary>
        /// The selected display node. Its symbolic link is the video source for recording and
        /// decides which screen SelectionWindowArea covers.
        /// </summary>
        public XmlNode selectedDisplay
        {
            get { return _selectedDisplay; }
            set { this.MutateVerbose(ref _selectedDisplay, value, RaisePropertyChanged(), nameof(selectedDisplay)); updateSelectionWindowArea();}  //recalculate selection area when display changed
        }

        private bool _showPreview;
        /// <summary>
        /// Read at Start. When true, the video chain is split so the preview window gets the same
        /// frames as the encoder.
        /// </summary>
        public bool showPreview
        {
            get { return _showPreview; }
            set { this.MutateVerbose(ref _showPreview, value, RaisePropertyChanged(), nameof(showPreview)); }
        }



        private bool _fullScreen;
        /// <summary>
        /// When true, no clip option is added and the whole display is recorded, whatever region is
        /// stored.
        /// </summary>
        public bool fullScreen
        {
            get { return _fullScreen; }
            set { this.MutateVerbose(ref _fullScreen, value, RaisePropertyChanged(), nameof(fullScreen)); }
        }



        private bool _recordAudio;
        /// <summary>
        /// Read at each Start. When false, no audio compressed type or audio chain is built.
        /// </summary>
        public bool recordAudio
        {
            get { return _recordAudio; }
            set { this.MutateVerbose(ref _recordAudio, value, RaisePropertyChanged(), nameof(recordAudio)); }
        }



        private bool _captureMouse;
        /// <summary>
        /// When true, the cursor overlay option is added to the source link.
        /// </summary>
        public bool captureMouse
        {
            get { return _captureMouse; }
            set { this.MutateVerbose(ref _captureMouse, value, RaisePropertyChanged(), nameof(captureMouse)); }
        }

        private string _areaToCapture;
        /// <summary>
        /// Readable description of the current region, shown by the view.
        /// </summary>
        public string areaToCapture
        {
            get { return _areaToCapture; }
            set { this.MutateVerbose(ref _areaToCapture, value, RaisePropertyChanged(), nameof(areaToCapture)); }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// True while screenSourceWindowSelect polls. It disables the selectWindow command so only
        /// one poll runs at a time.
        /// </summary>
        bool capturingWindowRunning = false;
        /// <summary>
        /// Records a window's area: the first window of another program that the user brings to the
        /// front (by clicking it) within ten seconds is taken, and its rectangle on the selected
        /// display becomes the selected region, as a dragged area does in screenAreaSelect.
        /// </summary>
        private async void screenSourceWindowSelect()
        {
            capturingWindowRunning = true;
            areaToCapture = Properties.Resources.SpecificTarget + "...";
            IntPtr lWindow = IntPtr.Zero;
            // This app's window is in front when the command runs, so windows owned by this
            // process are skipped. The loop checks every 100 ms and ends at the first foreign
            // window or after 100 checks.
            for (int i = 0; i < 100 && lWindow == IntPtr.Zero; i++)
            {
                await Task.Delay(100);
                IntPtr lForeground = GetForegroundWindow();
                GetWindowThreadProcessId(lForeground, out uint lProcessId);
                if (lForeground != IntPtr.Zero && lProcessId != (uint)Environment.ProcessId) { lWindow = lForeground; }
            }
            // If no window was found, or its rectangle cannot be read, the stored region is left
            // unchanged.
            if (lWindow != IntPtr.Zero && GetWindowRect(lWindow, out RECT lRect))
            {
                // Physical pixels relative to the selected display, clipped to it, with an even
                // width and height as AreaWindow gives them.
                Rectangle lDisplay = System.Windows.Forms.Screen.FromRectangle(SelectionWindowArea).Bounds;
                // Screen.FromRectangle picks the screen that the working area lies on, and Bounds
                // gives its full size. Example: a window spanning 1801,100 to 2200,501 on a
                // display spanning 0,0 to 1920,1080 clips to 1801,100 with width 119 and height
                // 401. It is stored as 1801,100 118x400.
                Rectangle lArea = Rectangle.Intersect(Rectangle.FromLTRB(lRect.Left, lRect.Top, lRect.Right, lRect.Bottom), lDisplay);
                // Sizes of 1 or less are rejected, since rounding down to an even number would
                // leave them empty.
                if (lArea.Width > 1 && lArea.Height > 1)
                {
                    AreaWindow.mSelectedRegion = new Rect(lArea.Left - lDisplay.Left, lArea.Top - lDisplay.Top, lArea.Width - lArea.Width % 2, lArea.Height - lArea.Height % 2);
                }
            }
            // An empty region gives an empty label.
            areaToCapture = AreaWindow.mSelectedRegion.IsEmpty ? "" : Properties.Resources.SelectedArea + ": \"" + ((int)AreaWindow.mSelectedRegion.Left).ToString() + "," + ((int)AreaWindow.mSelectedRegion.Top).ToString() + " " + ((int)AreaWindow.mSelectedRegion.Width).ToString() + "x" + ((int)AreaWindow.mSelectedRegion.Height).ToString() + "\"";
            capturingWindowRunning = false;
        }

        /// <summary>
        /// Matches the Win32 RECT layout that GetWindowRect fills, in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Returns the window the user is working in, or zero when there is none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// The out parameter gives the id of the owning process, which is compared with this
        /// process's id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);






        //re-draw selection area overlay adjusting to different display size and/or resolution
        Rectangle SelectionWindowArea;

        /// <summary>
        /// Returns the symbolic link of the selected display node. It returns an empty string when
        /// no display is selected or the node has no video or audio capture link attribute.
        /// </summary>
        String getSybolicLink()
        {
            XmlNode xmldsp = this.selectedDisplay;
            if (xmldsp == null) { return ""; }

            XmlNode xmlasym = xmldsp.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value"); if (xmlasym == null) { return ""; }
            return xmlasym.Value;
        }


        /// <summary>
        /// Chooses the screen for the selected display. A link without DISPLAY in it falls back to
        /// the primary screen; otherwise the first screen whose device name occurs in the link is
        /// used. That screen's working area becomes SelectionWindowArea. If no screen matches, lscr
        /// stays null, the exception is swallowed and the previous area stays in place.
        /// </summary>
        void updateSelectionWindowArea()
        {
            try
            {
                String lSymbolicLink = getSybolicLink();

                System.Windows.Forms.Screen lscr = null;

                if (!lSymbolicLink.Contains("DISPLAY"))
                {
                    lscr = System.Windows.Forms.Screen.PrimaryScreen;
                }
                else
                {
                    foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
                    {
                        if (lSymbolicLink.Contains(s.DeviceName))
                        {
                            lscr = s;
                            break;
                        }
                    }
                }

                SelectionWindowArea = lscr.WorkingArea;
             }
            catch (Exception) { }
        }


        /// <summary>
        /// Opens a recordings-list entry with the player set in settings when that file exists, and
        /// with Explorer otherwise. Example: in 00:01:05    D:\rec\a.mp4 the four spaces start at
        /// index 8, so the path begins at index 12. A string without the separator is used as
        /// given. The launch runs on a worker task, and failures are only written to the console.
        /// </summary>
        private void playbackFile(object file)
        {
            try
            {
                String filename = (string)file;
                if (filename.IndexOf("    ") > 0)
                {
                    filename = filename.Substring(filename.IndexOf("    ") + 4);
                }


                if (filename != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            var player = "Explorer";
                            if (!string.IsNullOrEmpty(Properties.Settings.Default.DefaultMediaPlayerPath) && System.IO.File.Exists(Properties.Settings.Default.DefaultMediaPlayerPath)) { player = Properties.Settings.Default.DefaultMediaPlayerPath; }
                            
                            Process.Start(player, "\"" + filename + "\"");
                        }
                        catch (Exception) { Console.WriteLine("Error trying to launch file " + filename); }
                    });
                }
            }
            catch (Exception)
            {   Console.WriteLine("Error when trying to open the solicited file..."); return; }
        }




        /// <summary>
        /// Recording flow state that the start and stop commands check.
        /// </summary>
        enum recordingState
        {
            Started,
            Stopped,
            Error,
        }

        /// <summary>
        /// State of the capture session, which decides whether Stop_Click calls into it.
        /// </summary>
        enum State
        {
            Stopped,
            Started,
            Paused,
        }


        /// <summary>
        /// Ends a recording, whether it comes from the stop command or from the timer reaching
        /// MaxRecordTime. The list entry is built from _secondsElapsed before the counter is reset,
        /// so those steps must stay in this order. The session is stopped before it is closed, and
        /// only when mState shows it was started.
        /// </summary>
        async private void Stop_Click()
        {
           
                Mouse.OverrideCursor = Cursors.Wait;
                statusText = Properties.Resources.Stopped;
                recordState = recordingState.Stopped;


                recordingsList.Insert(0, TimeSpan.FromSeconds(_secondsElapsed).ToString() + "    " + mFilename);
                selectedIndexFromRecordingsList = 0;

            _progressTimer?.Stop();
            _progressTimer = null;
            _secondsElapsed = 0;
            enableIndeterminateProgressbar = false;


            if (mState != State.Stopped)
            {
                mState = State.Stopped;
                // Clearing mISession afterwards means a later stop has no session to touch.
                await mISession?.stopSessionAsync();
                await mISession?.closeSessionAsync();
                mISession = null;

            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Example: with a limit of 90 s and 30 s elapsed it shows 00:01:00. With no limit and 30 s
        /// elapsed it shows 00:00:30.
        /// </summary>
        private void UpdateProgress()
        {
            

            if (MaxRecordTime > 0) TimeStampText = TimeSpan.FromSeconds((MaxRecordTime - _secondsElapsed)).ToString(); //countdown
            else                   TimeStampText = TimeSpan.FromSeconds(_secondsElapsed).ToString();                  //count seconds
            
        }

        /// <summary>
        /// Runs on the UI thread once a second. When the limit is reached it calls Stop_Click,
        /// which stops and drops this timer so it fires no more.
        /// </summary>
        private void _progressTimer_Tick(object sender, EventArgs e)
        {
            _secondsElapsed++;

            UpdateProgress();

            if(MaxRecordTime > 0 && _secondsElapsed >= MaxRecordTime)
            {
                Stop_Click();
            }
        }





        /// <summary>
        /// Starts a recording. It checks the folder, asks for an optional time limit, names the
        /// file by the current time, builds compressed types, output nodes and source chains, then
        /// creates and starts the session. Each failure after the dialog sets recordState back to
        /// Stopped and shows the settings error text.
        /// </summary>
        async private void Start_Click(object sender)
        {
            if (!Directory.Exists(defaultSavePath) )
            {
                System.Windows.MessageBox.Show(Properties.Resources.InvalidDirectory, Properties.Resources.SettingsError, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else
            {
                // The dialog result is a DateTime for a time limit or null when cancelled. Any
                // other result means no limit.
                object dialogResult = await DialogHost.Show(new DialogInputTime(), "ScreenRecorderRootDialog");

                if(dialogResult == null)
                {
                    return;
                }

                if (dialogResult is DateTime) //finish when time expires
                {
                    DateTime lTimeLimit =  (DateTime)dialogResult;
                    // Only the time-of-day part counts. Example: 01:30:15 gives 3600 + 1800 + 15 =
                    // 5415 seconds.
                    MaxRecordTime = lTimeLimit.Hour * 3600 + lTimeLimit.Minute * 60 + lTimeLimit.Second;
                }
                else
                {
                    MaxRecordTime = 0; //inf
                }

            }


            // Set before any await, so the start command's can-execute turns false while the graph
            // is being built.
            recordState = recordingState.Started;


            Mouse.OverrideCursor = Cursors.Wait;
            statusText = Properties.Resources.Starting;

            DateTime lNow = DateTime.Now;
            // Hyphens stand in for colons in the time, because colons are not allowed in Windows
            // file names.
            String lFileName = lNow.ToString("yyyy-MM-dd HH-mm-ss");

            // Must run before getOutputNodes, which needs both mFileSinkFactory and mFilename.
            await setFileName(lFileName); //will create a file sink.

            List<object> CompressedMediaTypes = new List<object>();

            //get video source
            object lCompressedMediaType = await getCompressedMediaType(this.selectedDisplay,
                                                                             this.selectedVideoStreamSource,
                                                                             this.selectedVideoSourceMediaType,
                                                                             this.selectedVideoEncoder,
                                                                             this.selectedVideoEncodingMode,
                                                                             this.selectedVideoCompressedMediaTypeIndex);

            // The output nodes are made for the types obtained, video first.
            bool lHasVideo = lCompressedMediaType != null;



            if (lCompressedMediaType != null)
            {
                CompressedMediaTypes.Add(lCompressedMediaType);
            }

            //get audio source
            if (recordAudio)
            {
               // Audio is asked for second, so its type, and later its output node, comes after
               // the video one when both exist.
               lCompressedMediaType = await getCompressedMediaType(this.selectedAudioSource,
                                                                             this.selectedAudioSream,
                                                                             this.selectedAudioMediaType,
                                                                             this.selectedAudioEncoder,
                                                                             this.selectedAudioEncodingMode,
                                                                             this.selectedAudioCompressedMediaTypeIndex);


                if (lCompressedMediaType != null)
                {
                    CompressedMediaTypes.Add(lCompressedMediaType);
                }
            }


            //Create output nodes
            List<object> lOutputNodeLst = await getOutputNodes(CompressedMediaTypes);

            // Output nodes line up one to one with CompressedMediaTypes, so lNodeIndex walks them
            // in the same video-then-audio order. Example: audio only gives one node at index 0,
            // and the audio chain takes it because lHasVideo is false.
            if (lOutputNodeLst != null && lOutputNodeLst.Count > 0)
            {
                int lNodeIndex = 0;
                List<object> lSourceNodeLst = new List<object>();


                //VIDEO
                if (lHasVideo)
                {
                    // The preview renderer node is made only when preview is on. getSourceNode
                    // then puts a spreader in front of it and the encoder.
                    object lEVRNode = null;
                    if (showPreview)
                    {
                        lEVRNode = await mEVRMultiSinkFactory.createOutputNodeAsync(EVRDisplayHandle);
                    }

                    object lSourceNode = await getSourceNode(this.selectedDisplay,
                                                                          this.selectedVideoStreamSource,
                                                                          this.selectedVideoSourceMediaType,
                                                                          this.selectedVideoEncoder,
                                                                          this.selectedVideoEncodingMode,
                                                                          this.selectedVideoCompressedMediaTypeIndex,
                                                                          lEVRNode,
                                                                          lOutputNodeLst[lNodeIndex++]);

                    if (lSourceNodeLst != null){ lSourceNodeLst.Add(lSourceNode);}

                }


                // Audio is added only when it is enabled and its compressed type was obtained, that
                // is when an output node is left for it.
                if (recordAudio && lNodeIndex < lOutputNodeLst.Count)
                {
                    object lSourceNode = await getSourceNode(this.selectedAudioSource,
                                                                          this.selectedAudioSream,
                                                                          this.selectedAudioMediaType,
                                                                          this.selectedAudioEncoder,
                                                                          this.selectedAudioEncodingMode,
                                                                          this.selectedAudioCompressedMediaTypeIndex,
                                                                          null,
                                                                          lOutputNodeLst[lNodeIndex++]);

                    if (lSourceNodeLst != null) { lSourceNodeLst.Add(lSourceNode); }
                }

                // All chains run in one session, so video and audio start and stop together.
                mISession = await mISessionControl.createSessionAsync(lSourceNodeLst.ToArray());

                if (mISession != null)
                {
                    // On failure the session is closed and dropped, and mState stays as it was, so
                    // Stop_Click makes no session calls.
                    if (true == await mISession.startSessionAsync(0, System.Guid.Empty))
                    {
                        statusText = Properties.Resources.Recording;                        
                        mState = State.Started;

                        // The timer is created only once the session is running, so elapsed time
                        // counts from the actual start.
                        _progressTimer = new DispatcherTimer();
                        _progressTimer.Tick += _progressTimer_Tick;
                        _progressTimer.Interval = TimeSpan.FromSeconds(1);
                        _progressTimer.Start();

                        enableIndeterminateProgressbar = true;
                    }
                    else { await mISession.closeSessionAsync(); mISession = null; statusText = Properties.Resources.SettingsError; recordState = recordingState.Stopped; }
                }
                else
                {
                    statusText = Properties.Resources.SettingsError;
                    enableIndeterminateProgressbar = false;
                    recordState = recordingState.Stopped;
                }



                lSourceNodeLst = null;
            }
            else
            {
                // Reached when no compressed type was obtained, or when setFileName gave no sink
                // factory or file name.
                enableIndeterminateProgressbar = false;
                statusText = Properties.Resources.SettingsError;
                recordState = recordingState.Stopped;
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Turns the source, stream, media type, encoder and mode nodes into the encoder's
        /// compressed media type, which the file sink needs to make output nodes. A negative index,
        /// a missing node or attribute, an unparsable GUID or index, or a null from the library
        /// gives null, which Start_Click reads as no stream. The link gets the same screen options
        /// that getSourceNode adds, so both ask the library about the same source.
        /// </summary>
        private async Task<object> getCompressedMediaType(XmlNode aSourceNode,
                                                          XmlNode aStreamNode,
                                                          XmlNode aMediaTypeNode,
                                                          XmlNode aEncoderNode,
                                                          XmlNode aEncoderModeNode,
                                                          int aCompressedMediaTypeIndex)
        {

            object lresult = null;
            if (aCompressedMediaTypeIndex >= 0)
            {
                XmlNode lxmnd;
                if (aSourceNode == null || aStreamNode == null || aMediaTypeNode == null || aEncoderNode == null || aEncoderModeNode == null) { return lresult; }

                XmlAttribute lAttr;

                lAttr = aEncoderNode.Attributes["CLSID"];
                System.Guid lCLSIDEncoder;
                // Encoder nodes must carry a CLSID attribute and mode nodes a GUID attribute. If
                // either is missing or is not a GUID, null is returned.
                if (lAttr == null || !System.Guid.TryParse(lAttr.Value, out lCLSIDEncoder)) { return lresult; }

                lAttr = aEncoderModeNode.Attributes["GUID"];
                System.Guid lCLSIDEncoderMode;
                if (lAttr == null || !System.Guid.TryParse(lAttr.Value, out lCLSIDEncoderMode)) { return lresult; }

                //SymbolicLink
                if (aSourceNode == null) { return lresult; }
                // Same query as getSybolicLink. It accepts either a video or an audio capture
                // link, so one method serves both chains.
                lxmnd = aSourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value");
                if (lxmnd == null) { return null; }
                String lSymbolicLink = lxmnd.Value;


                //Index stream
                if (aStreamNode == null) { return lresult; }
                lxmnd = aStreamNode.SelectSingleNode("@Index");
                if (lxmnd == null) { return null; }
                UInt32 lStreamIndex = 0;
                if (!UInt32.TryParse(lxmnd.Value, out lStreamIndex)) { return lresult; }

                //Index mediatype
                if (aMediaTypeNode == null) { return lresult; }
                lxmnd = aMediaTypeNode.SelectSingleNode("@Index");
                if (lxmnd == null) { return null; }
                UInt32 lMediaTypeIndex = 0;
                if (!UInt32.TryParse(lxmnd.Value, out lMediaTypeIndex)) { return lresult; }

                lSymbolicLink = this.getScreenCaptureSymbolicLink(lSymbolicLink);

                object lSourceMediaType = await mSourceControl.getSourceOutputMediaTypeAsync(lSymbolicLink,
                                                                                                            lStreamIndex,
                                                                                                            lMediaTypeIndex);
                if (lSourceMediaType == null) { return lresult; }

                IEncoderNodeFactoryAsync lfact = await mEncoderControl.createEncoderNodeFactoryAsync(lCLSIDEncoder);
                if (lfact == null) { return lresult; }

                // Quality and compressed type index must match the ones passed to
                // createEncoderNodeAsync in getSourceNode for the same stream.
                lresult = await lfact.createCompressedMediaTypeAsync(lSourceMediaType,
                                                                                   lCLSIDEncoderMode,
                                                                                   (uint)CompressionQuality,
                                                                                   (UInt32)aCompressedMediaTypeIndex);
            }
            return lresult;
        }


        /// <summary>
        /// Asks the file sink for one output node per compressed type, all writing to mFilename.
        /// Its own checks return an empty list when there are no types or when setFileName produced
        /// no factory or name.
        /// </summary>
        private async Task<List<object>> getOutputNodes( List<object> aCompressedMediaTypeList)
        {
            List<object> lOutputNodeLst = new List<object>();

            if (aCompressedMediaTypeList == null || aCompressedMediaTypeList.Count == 0) { return lOutputNodeLst; }

            if (mFileSinkFactory == null) { return lOutputNodeLst; }
            if (string.IsNullOrEmpty(mFilename)) { return lOutputNodeLst; }


            lOutputNodeLst = await mFileSinkFactory.createOutputNodesAsync(aCompressedMediaTypeList, mFilename);

            return lOutputNodeLst;
        }

        /// <summary>
        /// Repeats getCompressedMediaType's lookups, then builds the chain from the output end back
        /// to the source. First comes an encoder node bound to aOutputNode, then a spreader feeding
        /// both the preview and the encoder when there is a preview, and last a source node
        /// connected to whichever of these was made last. It returns null on the same failures.
        /// </summary>
        private async Task<object> getSourceNode(XmlNode aSourceNode,
                                                  XmlNode aStreamNode,
                                                  XmlNode aMediaTypeNode,
                                                  XmlNode aEncoderNode,
                                                  XmlNode aEncoderModeNode,
                                                  int aCompressedMediaTypeIndex,
                                                  object PreviewRenderNode,
                                                  object aOutputNode)
        {
            object lresult = null;
            if (aCompressedMediaTypeIndex >= 0)
            {
                XmlNode lxmnd;
                if (aSourceNode == null || aStreamNode == null || aMediaTypeNode == null || aEncoderNode == null || aEncoderModeNode == null) { return lresult; }

                XmlAttribute lAttr;

                lAttr = aEncoderNode.Attributes["CLSID"];
                System.Guid lCLSIDEncoder;
                if (lAttr == null || !System.Guid.TryParse(lAttr.Value, out lCLSIDEncoder)) { return lresult; }

                lAttr = aEncoderModeNode.Attributes["GUID"];
                System.Guid lCLSIDEncoderMode;
                if (lAttr == null || !System.Guid.TryParse(lAttr.Value, out lCLSIDEncoderMode)) { return lresult; }

                //SymbolicLink
                if (aSourceNode == null) { return lresult; }
                lxmnd = aSourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value");
                if (lxmnd == null) { return null; }
                String lSymbolicLink = lxmnd.Value;


                //Index stream
                if (aStreamNode == null) { return lresult; }
                lxmnd = aStreamNode.SelectSingleNode("@Index");
                if (lxmnd == null) { return null; }
                UInt32 lStreamIndex = 0;
                if (!UInt32.TryParse(lxmnd.Value, out lStreamIndex)) { return lresult; }

                //Index mediatype
                if (aMediaTypeNode == null) { return lresult; }
                lxmnd = aMediaTypeNode.SelectSingleNode("@Index");
                if (lxmnd == null) { return null; }
                UInt32 lMediaTypeIndex = 0;
                if (!UInt32.TryParse(lxmnd.Value, out lMediaTypeIndex)) { return lresult; }

                lSymbolicLink = getScreenCaptureSymbolicLink(lSymbolicLink);

                object lSourceMediaType = await mSourceControl.getSourceOutputMediaTypeAsync(lSymbolicLink,
                                                                                                            lStreamIndex,
                                                                                                            lMediaTypeIndex);
                if (lSourceMediaType == null) { return lresult; }

                IEncoderNodeFactoryAsync lfact = await mEncoderControl.createEncoderNodeFactoryAsync(lCLSIDEncoder);
                if (lfact == null) { return lresult; }

                // The encoder is bound to its file output node here, so getOutputNodes must
                // already have run.
                object lEncoderNode = await lfact.createEncoderNodeAsync(lSourceMediaType,
                                                                                               lCLSIDEncoderMode,
                                                                                               (uint)CompressionQuality,
                                                                                               (UInt32)aCompressedMediaTypeIndex,
                                                                                               aOutputNode);

                object lOutputNode = lEncoderNode;
                //Add a spreader node
                if (PreviewRenderNode != null)
                {
                    // The preview node goes first and the encoder node second in the spreader's
                    // list.
                    List<object> lOutputNodes = new List<object>();
                    lOutputNodes.Add(PreviewRenderNode);
                    lOutputNodes.Add(lEncoderNode);
                    lOutputNode = await mSpreaderNodeFactory.createSpreaderNodeAsync(lOutputNodes);
                }
                // The returned source node is the object that createSessionAsync takes.
                lresult = await mSourceControl.createSourceNodeWithDownStreamConnectionAsync(lSymbolicLink,
                                                                                                               lStreamIndex,
                                                                                                               lMediaTypeIndex,
                                                                                                               lOutputNode);


            }
            return lresult;
        }

        /// <summary>
        /// Builds mFilename from the save folder, the name and the lower-cased Value attribute.
        /// Example: name rec with Value MP4 gives rec.mp4 in that folder. It then creates the file
        /// sink factory from the GUID attribute. With no format selected, neither field changes.
        /// </summary>
        private async Task<IFileSinkFactoryAsync> setFileName(String fileName)
        {
            XmlNode xmlFileFormat = this.selectedFileFormat;
            if (xmlFileFormat != null)
            {
                XmlAttribute lAttr = xmlFileFormat.Attributes["Value"];
                if (lAttr != null)
                {
                    String lPath = this.defaultSavePath;

                    mFilename = System.IO.Path.Combine(lPath, fileName + "." + lAttr.Value.ToLower());

                    lAttr = xmlFileFormat.Attributes["GUID"];
                    if (lAttr != null)
                    {
                        this.mFileSinkFactory = await mSinkControl.createFileSinkFactoryAsync(System.Guid.Parse(lAttr.Value));
                    }
                }
            }
            return this.mFileSinkFactory;
        }

        /// <summary>
        /// Returns the callback that MutateVerbose calls to raise PropertyChanged with this
        /// instance as sender. The null-conditional call means no handler has to be attached.
        /// </summary>
        private System.Action<PropertyChangedEventArgs> RaisePropertyChanged()
        {
            return args => PropertyChanged?.Invoke(this, args);
        }
    }
}
