/*
 * Code-behind for a device capture view that creates its view model, starts capture setup on first
 * load and then keeps the device lists and a no-device notice in step with plugged and removed
 * hardware. A thread-pool timer and two WMI watchers run off the UI thread, so each one marshals
 * onto the dispatcher before it touches controls or the view model. Combo box selection changes
 * copy the chosen XmlNode into the view model. Choosing an encoder gathers the selected source's
 * symbolic link, stream index and media-type index, asks the source control for that output media
 * type and hands it to the encoder control to get the encoder's mode list as XML. The output
 * folder shown in carpeta can be changed through a folder dialog, saved to settings or opened in
 * Explorer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Management;
using System.Diagnostics;
using aTubeCatcher;     // For Properties
using aTubeCatcher.Views;
using MaterialDesignThemes.Wpf;
using System.Xml;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace aTubeCatcher
{
    /// <summary>
    /// Lógica de interacción para DeviceCapturerView.xaml
    /// </summary>
    public partial class DeviceCapturerView : UserControl
    {
        /// <summary>
        /// Created in the Loaded handler; the field keeps a reference so a System.Threading.Timer
        /// is not garbage-collected while the view is alive.
        /// </summary>
        private Timer? checkDevicesTimer = null;
        public DeviceCapturerView()
        {
            InitializeComponent();
            // Every handler below casts DataContext to DeviceCapturerViewModel, so DataContext
            // must stay of that type; another type makes each cast throw InvalidCastException.
            DataContext = new DeviceCapturerViewModel();
            Loaded += DeviceCapturerView_Loaded;
        }

        /// <summary>
        /// WMI watchers for plugged and removed devices; kept here so they live as long as the view.
        /// </summary>
        private ManagementEventWatcher? deviceInsertedWatcher, deviceRemovedWatcher;

        /// <summary>
        /// Runs once, as the audio recorder's Loaded does: creates the capture controls and lists,
        /// makes the preview panel's window the target of the live preview, then keeps the
        /// no-device notice and the device lists in step with the devices present.
        /// </summary>
        private async void DeviceCapturerView_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF raises Loaded again each time the control is re-added to a visual tree, so
            // unsubscribing first keeps a second timer and second pair of watchers from being
            // created.
            Loaded -= DeviceCapturerView_Loaded;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The preview handle is assigned after this await in the same try, so if setup
                // throws, no handle is given; the cursor is still reset below in either case.
                await ((DeviceCapturerViewModel)DataContext).initCaptureControl();
                ((DeviceCapturerViewModel)DataContext).EVRDisplayHandle = m_EVRDisplay.Handle;
            }
            catch (Exception) { }
            Mouse.OverrideCursor = null;

            // First check after 2000 ms, then every 2000 ms, on a thread-pool thread; the callback
            // marshals to the UI thread.
            checkDevicesTimer = new Timer(CheckDevicesTimerCallback, null, 2000, 2000);
            try
            {
                // WITHIN 2 makes WMI poll every 2 seconds; any new Win32_PnPEntity fires this, not
                // only capture devices. If WMI cannot be reached, the exception is caught and only
                // the timer keeps the notice updated.
                deviceInsertedWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
                deviceInsertedWatcher.EventArrived += DeviceInsertedEvent;
                deviceInsertedWatcher.Start();
                // Counterpart of the watcher above for removed Plug and Play entities; it runs the
                // same reinitialisation.
                deviceRemovedWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
                deviceRemovedWatcher.EventArrived += DeviceRemovedEvent;
                deviceRemovedWatcher.Start();
            }
            catch (Exception) { }
        }
        private void CheckSourceDevices()
        {
            try
            {
                // Only the video source list decides: with audio devices present but no video
                // device the notice still shows.
                if (m_VideoSourceComboBox.Items.Count == 0)
                {
                    // The open check keeps a new notice from being shown on every 2-second tick
                    // while one is already up.
                    if (!DialogHost.IsDialogOpen("DeviceCapturerRootDialog"))
                    {
                        DialogHost.Show(new DialogMessage(Properties.Resources.NoVideoDevices), "DeviceCapturerRootDialog");
                    }
                }
                else
                {
                    // Closes the notice once the video list has items again, for example after a
                    // device is plugged in and the lists are rebuilt.
                    if (DialogHost.IsDialogOpen("DeviceCapturerRootDialog"))
                    {
                        DialogHost.Close("DeviceCapturerRootDialog");
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// When the list is cleared, SelectedItem is null and null is passed on to the view model.
        /// </summary>
        private void M_AudioSourceMediaTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ((DeviceCapturerViewModel)DataContext).selectedAudioMediaType = ((XmlNode?)m_AudioSourceMediaTypeComboBox.SelectedItem);
            }
            catch (Exception ex) { }
        }

        private void M_AudioStreamComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            try
            {
                ((DeviceCapturerViewModel)DataContext).selectedAudioSream = ((XmlNode?)m_AudioStreamComboBox.SelectedItem);
            }
            catch (Exception ex) { }
        }

        private void M_VideoStreamComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ((DeviceCapturerViewModel)DataContext).selectedVideoStreamSource = (System.Xml.XmlNode?)this.m_VideoStreamComboBox.SelectedItem;
            }
            catch (Exception ex) { throw; }
        }

        private void M_VideoSourceMediaTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ((DeviceCapturerViewModel)DataContext).selectedVideoSourceMediaType = ((XmlNode?)m_VideoSourceMediaTypeComboBox.SelectedItem);
                // The frame-rate scan runs on the first selection only; the flag is cleared before
                // SelectedItem is set, because that assignment raises this handler again and would
                // otherwise start the scan once more.
                if (firstTimeFPSSelected == true)
                {
                    firstTimeFPSSelected = false;
                    // Items are walked in list order and the first match wins; if none matches,
                    // the first selection stays.
                    foreach (object x in m_VideoSourceMediaTypeComboBox.Items)
                    {
                        // Example: with items whose MF_MT_FRAME_RATE values read 5, 10 and 30, the
                        // item at 30 is selected. An item lacking that node throws here, the catch
                        // ends the scan, and the selection stays where it was.
                        if (Convert.ToDecimal((((XmlNode?)x)?.SelectSingleNode("MediaTypeItem[@Name='MF_MT_FRAME_RATE']/RatioValue/@Value"))!.Value) >= 15)
                        {
                            this.m_VideoSourceMediaTypeComboBox.SelectedItem = x;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Starts true so the frame-rate scan happens once per view instance.
        /// </summary>
        bool firstTimeFPSSelected = true;

        private void MainWin_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Builds the encoder-mode list for the chosen video encoder. Any missing or unparsable
        /// piece in the chain below leaves the current mode list unchanged, with no message; a
        /// failed query or parse also leaves it unchanged and shows its message in errorText.
        /// </summary>
        private async void m_VideoEncodersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Both controls are read from the view model; if either is null the method does
                // nothing.
                var mEncoderControl = ((DeviceCapturerViewModel)DataContext).mEncoderControl;
                var mSourceControl = ((DeviceCapturerViewModel)DataContext).mSourceControl;
                if (mEncoderControl != null)
                {
                    if (this.m_VideoEncodersComboBox.SelectedItem is System.Xml.XmlNode selectedEncoder)
                    { //NString:CLSID                        
                        // The CLSID attribute must parse as a Guid; it is passed to the encoder
                        // control as the encoder's class id.
                        if (selectedEncoder.Attributes["CLSID"] is System.Xml.XmlAttribute encoderCLSID)
                        {
                            if (Guid.TryParse(encoderCLSID.Value, out Guid guid))
                            {
                                //Source: MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK &
                                if (this.m_VideoSourceComboBox.SelectedItem is System.Xml.XmlNode mVideoSourceDevice)
                                {
                                    // The XPath accepts either the video or the audio capture
                                    // symbolic link, so the same query serves both encoder
                                    // handlers.
                                    if (mVideoSourceDevice.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value") is System.Xml.XmlNode mVideoSourceAttributeValue)
                                    { //NString:Value => ie: \\?\usb#vid_0ac8&pid_3330&mi_00#6&30f358f8&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}
                                        // The symbolic link identifies the device to the source
                                        // control in the query below.
                                        string videoSourceSymbolicLink = mVideoSourceAttributeValue.Value;
                                        //NStreamIndex:Value
                                        if (this.m_VideoStreamComboBox.SelectedItem is System.Xml.XmlNode videoStreamDevice)
                                        { //NStreamIndex:Value ie: 0
                                            if (videoStreamDevice.SelectSingleNode("@Index") is System.Xml.XmlNode mVideoSourceIndexValue)
                                            {
                                                uint videoStreamIndex = 0;
                                                // The stream index must parse as uint; a negative or
                                                // non-numeric @Index ends the chain silently.
                                                if (uint.TryParse(mVideoSourceIndexValue.Value, out videoStreamIndex))
                                                {
                                                    //NMediaTypeIndex:Value
                                                    if (this.m_VideoSourceMediaTypeComboBox.SelectedItem is System.Xml.XmlNode videoSourceMediaTypeItem)
                                                    {//NMediaTypeIndex:Value ie: 143
                                                        if (videoSourceMediaTypeItem.SelectSingleNode("@Index") is System.Xml.XmlNode videoSourceMediaTypeIndex)
                                                        {
                                                            uint videoMediaTypeIndex = 0;
                                                            // Same rule for the media-type index, which picks
                                                            // one entry of the stream's media types.
                                                            if (uint.TryParse(videoSourceMediaTypeIndex.Value, out videoMediaTypeIndex))
                                                            {
                                                                //Now we have all info to get a video element for INSC.getMediaTypeCollectionOfEncoder
                                                                if (mSourceControl != null)
                                                                {
                                                                    // The wait cursor is set only once all inputs are
                                                                    // known; the catch below resets it if either query
                                                                    // fails.
                                                                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                                                                    // The source's output media type must be fetched
                                                                    // first because the encoder query takes it as its
                                                                    // input object.
                                                                    object videoSourceElement = await mSourceControl.getSourceOutputMediaTypeAsync(videoSourceSymbolicLink, videoStreamIndex, videoMediaTypeIndex);
                                                                    string MediaTypeCollection = await mEncoderControl.getMediaTypeCollectionOfEncoderAsync(NComPtrObject: videoSourceElement, clsidEncoder: guid);
                                                                    var lEncoderModedoc = new XmlDocument();
                                                                    // Parsing runs on a thread-pool thread, and the new
                                                                    // provider is assigned only after it finishes, so a
                                                                    // parse error leaves the old mode list in place.
                                                                    await Task.Run(() => { lEncoderModedoc.LoadXml(MediaTypeCollection); });
                                                                    ((DeviceCapturerViewModel)DataContext).xmlEncoderModeProvider = new XmlDataProvider() { Document = lEncoderModedoc };
                                                                    ((DeviceCapturerViewModel)DataContext).errorText = null;
                                                                    Mouse.OverrideCursor = null;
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
            }
            catch (Exception ex) { Mouse.OverrideCursor = null; ((DeviceCapturerViewModel)DataContext).errorText = ex.Message; }
        }
        /// <summary>
        /// Follows the same chain as the video encoder handler, with three differences: no wait
        /// cursor, the XML is parsed on the UI thread, and the result goes into the
        /// XmlAudioEncoderModeProvider resource instead of a view model property.
        /// </summary>
        private async void m_AudioEncodersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var mEncoderControl = ((DeviceCapturerViewModel)DataContext).mEncoderControl;
                var mSourceControl = ((DeviceCapturerViewModel)DataContext).mSourceControl;
                if (mEncoderControl != null)
                {
                    if (this.m_AudioEncodersComboBox.SelectedItem is System.Xml.XmlNode selectedEncoder)
                    { //NString:CLSID                        
                        if (selectedEncoder.Attributes["CLSID"] is System.Xml.XmlAttribute encoderCLSID)
                        {
                            if (Guid.TryParse(encoderCLSID.Value, out Guid guid))
                            {
                                //Source: MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK &
                                if (this.m_AudioSourceComboBox.SelectedItem is System.Xml.XmlNode mAudioSourceDevice)
                                {
                                    // Reuses the combined XPath, so an audio source node is
                                    // matched by its audio capture symbolic link.
                                    if (mAudioSourceDevice.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value") is System.Xml.XmlNode mAudioSourceAttributeValue)
                                    { //NString:Value => ie: \\?\usb#vid_0ac8&pid_3330&mi_00#6&30f358f8&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}
                                        string audioSourceSymbolicLink = mAudioSourceAttributeValue.Value;
                                        //NStreamIndex:Value
                                        if (this.m_AudioStreamComboBox.SelectedItem is System.Xml.XmlNode audioStreamDevice)
                                        { //NStreamIndex:Value ie: 0
                                            if (audioStreamDevice.SelectSingleNode("@Index") is System.Xml.XmlNode mAudioSourceIndexValue)
                                            {
                                                uint audioStreamIndex = 0;
                                                if (uint.TryParse(mAudioSourceIndexValue.Value, out audioStreamIndex))
                                                {
                                                    //NMediaTypeIndex:Value
                                                    if (this.m_AudioSourceMediaTypeComboBox.SelectedItem is System.Xml.XmlNode audioSourceMediaTypeItem)
                                                    {//NMediaTypeIndex:Value ie: 143
                                                        if (audioSourceMediaTypeItem.SelectSingleNode("@Index") is System.Xml.XmlNode audioSourceMediaTypeIndex)
                                                        {
                                                            uint audioMediaTypeIndex = 0;
                                                            if (uint.TryParse(audioSourceMediaTypeIndex.Value, out audioMediaTypeIndex))
                                                            {
                                                                //Now we have all info to get an audio element for INSC.getMediaTypeCollectionOfEncoder
                                                                if (mSourceControl != null)
                                                                {
                                                                    // Source media type first, then the encoder's mode
                                                                    // collection built from it, as in the video handler.
                                                                    object audioSourceElement = await mSourceControl.getSourceOutputMediaTypeAsync(audioSourceSymbolicLink, audioStreamIndex, audioMediaTypeIndex);
                                                                    string MediaTypeCollection = await mEncoderControl.getMediaTypeCollectionOfEncoderAsync(NComPtrObject: audioSourceElement, clsidEncoder: guid);
                                                                    // If that resource is not defined on this control,
                                                                    // the query result is dropped and errorText is left
                                                                    // as it was.
                                                                    if (this.Resources["XmlAudioEncoderModeProvider"] is XmlDataProvider lxmlAudioEncoderModeProvider)
                                                                    {
                                                                        var lEncoderModedoc = new XmlDocument();
                                                                        // A parse failure here reaches the catch, which
                                                                        // shows the message and keeps the previous document.
                                                                        lEncoderModedoc.LoadXml(MediaTypeCollection);
                                                                        lxmlAudioEncoderModeProvider.Document = lEncoderModedoc;
                                                                        ((DeviceCapturerViewModel)DataContext).errorText = null;
                                                                    }
                                                                    mEncoderControl = null;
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
            }
            catch (Exception ex) { ((DeviceCapturerViewModel)DataContext).errorText = ex.Message; }
        }
        /// <summary>
        /// Lets the user pick the output folder and writes it into carpeta; cancelling or choosing
        /// a path that does not exist leaves the text unchanged.
        /// </summary>
        public void showChangeFolder()
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog path = new System.Windows.Forms.FolderBrowserDialog();
                path.Description = "Please select output folder";
                // The dialog opens at the current folder only when that folder exists.
                if (System.IO.Directory.Exists(carpeta.Text))
                {
                    path.SelectedPath = carpeta.Text;
                }
                // Cancel returns before the text is touched; any other result goes on to the
                // existence check.
                if (path.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                if (System.IO.Directory.Exists(path.SelectedPath))
                {
                    carpeta.Text = path.SelectedPath;
                }
            }
            catch (Exception ex) { }

        }

        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The path is wrapped in quotes so a folder name with spaces reaches Explorer as
                // one argument.
                Process.Start("explorer", "\"" + carpeta.Text + "\"");
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Saves carpeta.Text after the dialog closes, so the saved value is the previous path when
        /// the dialog was cancelled.
        /// </summary>
        private void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                showChangeFolder();
                // MyLibraryPath is written and persisted right away; a failure in Save is caught
                // along with any dialog error.
                Properties.Settings.Default.MyLibraryPath = carpeta.Text;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex) { }

        }

        /// <summary>
        /// WMI raises this on its own thread, so the reinitialisation is sent to the dispatcher to
        /// run on the UI thread.
        /// </summary>
        private async void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                // The lambda rebuilds the capture control and its lists after a removal, and the
                // next timer tick updates the no-device notice.
                await Application.Current?.Dispatcher?.InvokeAsync(async () =>
                {
                    await ((DeviceCapturerViewModel)DataContext).initCaptureControl();

                });

            }
            catch (Exception ex) { }
        }

        private async void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                // Same dispatch as for removals; a newly attached device shows up once the capture
                // control is rebuilt.
                await Application.Current?.Dispatcher?.InvokeAsync(async () =>
                {
                    await ((DeviceCapturerViewModel)DataContext).initCaptureControl();

                });

            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 2 seconds; Invoke blocks it until CheckSourceDevices
        /// has run on the UI thread, and nothing happens once Application.Current is null.
        /// </summary>
        private void CheckDevicesTimerCallback(object? state)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                CheckSourceDevices();
            });
        }
    }
}
