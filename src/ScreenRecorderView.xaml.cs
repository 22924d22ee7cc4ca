/*
 * Code-behind for a screen recorder view whose state lives in a ScreenRecorderViewModel, created
 * here unless one is already set. On first load it awaits the view model's capture setup and hands
 * it the preview panel's handle. When the user picks a source, it preselects a media type of at
 * least 15 frames per second. When the user picks an encoder, it reads the selected source link,
 * stream index and media type index from the XML items in the combo boxes, asks the source control
 * for the output media type, and asks the encoder control for its matching modes. It then loads
 * those modes as XML for binding and shows any failure through errorText. The output folder is
 * chosen with a folder dialog, saved to settings, and opened in Explorer on click.
 */
using aTubeCatcher.ViewModels;
using CaptureManagerToCSharpProxy.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using static System.Net.Mime.MediaTypeNames;

namespace aTubeCatcher
{
    /// <summary>
    /// Interaction logic for ScreenRecorderView.xaml
    /// </summary>
    public partial class ScreenRecorderView : UserControl
    {
        public ScreenRecorderView()
        {
            InitializeComponent();
            // Keeps a view model supplied from XAML; every handler below casts DataContext to
            // ScreenRecorderViewModel, so it must be that type.
            if (DataContext==null) DataContext = new ViewModels.ScreenRecorderViewModel();
            this.Loaded += ScreenRecorderView_Loaded;
        }

        bool firstTimeFPSSelected = true;
        /// <summary>
        /// Runs once, as the audio recorder's Loaded does: creates the capture controls and lists,
        /// and makes the preview panel's window the target of the live preview.
        /// </summary>
        private async void ScreenRecorderView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, so
            // unsubscribing keeps initialisation to a single run.
            Loaded -= ScreenRecorderView_Loaded;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await ((ScreenRecorderViewModel)DataContext).initCaptureControl();
                ((ScreenRecorderViewModel)DataContext).EVRDisplayHandle = m_EVRDisplay.Handle;
            }
            catch (Exception) { }
            // Placed after the catch so the wait cursor is cleared even when initialisation
            // throws.
            Mouse.OverrideCursor = null;
        }
        private void M_VideoSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setDefaultFPS();
        }

        private void setDefaultFPS()
        {
            try
            {
                // Takes the first media type, in list order, whose frame rate is 15 or more. For
                // example, rates 5, 10, 30, 60 select 30. If none qualifies, the selection is left
                // unchanged.
                foreach(XmlNode mediaTypeItem in m_VideoSourceMediaTypeComboBox.Items)
                {
                    // Any exception, such as from an item without this node, ends the whole search
                    // and is swallowed.
                    if(Convert.ToDecimal(mediaTypeItem?.SelectSingleNode("MediaTypeItem[@Name='MF_MT_FRAME_RATE']/RatioValue/@Value").Value) >= 15)
                    {
                        m_VideoSourceMediaTypeComboBox.SelectedItem=mediaTypeItem;
                        break;
                    }
                }
            }
            catch (Exception){ }
        }

        private void MainWin_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private async void m_VideoEncodersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IEncoderControlAsync? lEncoderControl = ((ScreenRecorderViewModel)DataContext).mEncoderControl;
            ISourceControlAsync? lSourceControl = ((ScreenRecorderViewModel)DataContext).mSourceControl;
            if ((null != lEncoderControl) &&
                (m_VideoEncodersComboBox.SelectedItem is XmlNode selectedNode) &&
                (null != selectedNode.Attributes["CLSID"]) &&
                (true == Guid.TryParse(selectedNode.Attributes["CLSID"].Value, out Guid encoderGUID)))
            {
                // A missing stream or media type selection feeds "-1" to uint.TryParse, which
                // fails, so the whole condition is false and nothing is requested.
                if ((m_VideoSourceComboBox.SelectedItem is XmlNode sourceNode)
                && (null != sourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value"))
                && (true == uint.TryParse(m_VideoStreamComboBox.SelectedItem is XmlNode streamNode ? streamNode.SelectSingleNode("@Index")?.Value : "-1", out uint streamIndex))
                && (true == uint.TryParse(m_VideoSourceMediaTypeComboBox.SelectedItem is XmlNode mediaTypeNode ? mediaTypeNode.SelectSingleNode("@Index")?.Value : "-1", out uint selectedTypeIndex))
                && (null != lSourceControl))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        // Unlike the audio handler, the raw symbolic link is passed through the
                        // view model's getScreenCaptureSymbolicLink before use.
                        String media_link=((ScreenRecorderViewModel)DataContext)?.getScreenCaptureSymbolicLink((m_VideoSourceComboBox.SelectedItem as XmlNode).SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value").Value);
               
                        // The media type index chosen in the combo box determines the output
                        // format that the encoder's modes are queried for.
                        Object sourceOutputMediaType = await
                            lSourceControl.getSourceOutputMediaTypeAsync(
                            media_link,
                            uint.Parse((m_VideoStreamComboBox.SelectedItem as XmlNode).SelectSingleNode("@Index").Value),
                            uint.Parse((m_VideoSourceMediaTypeComboBox.SelectedItem as XmlNode).SelectSingleNode("@Index").Value)
                            );

                        // The encoder control returns its supported modes as an XML string.
                        String mediaTypeCollection = await lEncoderControl.getMediaTypeCollectionOfEncoderAsync(sourceOutputMediaType, encoderGUID);
                        XmlDocument lEncoderModedoc = new XmlDocument();
                        // Parsing runs on a thread pool thread so the UI stays responsive. The
                        // finished document is then published through the view model property, and
                        // the error text is cleared on success.
                        await Task.Run(() => lEncoderModedoc.LoadXml(mediaTypeCollection));
                        ((ScreenRecorderViewModel)DataContext).xmlEncoderModeProvider = new XmlDataProvider() { Document = lEncoderModedoc };
                        ((ScreenRecorderViewModel)DataContext).errorText = null;
                        Mouse.OverrideCursor = null;
                    }
                    catch (Exception ex) { Mouse.OverrideCursor = null; ((ScreenRecorderViewModel)DataContext).errorText = ex.Message; }
                }
            }
        }

        /// <summary>
        /// Does the same as the video encoder handler for the audio combo boxes, except that it
        /// passes the symbolic link unchanged, sets no wait cursor, and loads the result into the
        /// XmlAudioEncoderModeProvider resource.
        /// </summary>
        private async void m_AudioEncodersComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IEncoderControlAsync? lEncoderControl = ((ScreenRecorderViewModel)DataContext).mEncoderControl;
            ISourceControlAsync? lSourceControl = ((ScreenRecorderViewModel)DataContext).mSourceControl;
            if ((null != lEncoderControl) &&
                (m_AudioEncodersComboBox.SelectedItem is XmlNode selectedNode) &&
                (null != selectedNode.Attributes["CLSID"]) &&
                (true == Guid.TryParse(selectedNode.Attributes["CLSID"].Value, out Guid encoderGUID)))
            {
                if ((m_AudioSourceComboBox.SelectedItem is XmlNode sourceNode)
                && (null != sourceNode.SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value"))
                && (true == uint.TryParse(m_AudioStreamComboBox.SelectedItem is XmlNode streamNode ? streamNode.SelectSingleNode("@Index")?.Value : "-1", out uint streamIndex))
                && (true == uint.TryParse(m_AudioSourceMediaTypeComboBox.SelectedItem is XmlNode mediaTypeNode ? mediaTypeNode.SelectSingleNode("@Index")?.Value : "-1", out uint selectedTypeIndex))
                && (null != lSourceControl))
                {
                    try
                    {
                        Object sourceOutputMediaType = await
                            lSourceControl.getSourceOutputMediaTypeAsync(
                            (m_AudioSourceComboBox.SelectedItem as XmlNode).SelectSingleNode("Source.Attributes/Attribute[@Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK' or @Name='MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK']/SingleValue/@Value").Value,
                            uint.Parse((m_AudioStreamComboBox.SelectedItem as XmlNode).SelectSingleNode("@Index").Value),
                            uint.Parse((m_AudioSourceMediaTypeComboBox.SelectedItem as XmlNode).SelectSingleNode("@Index").Value)
                            );
                    

                        String mediaTypeCollection = await lEncoderControl.getMediaTypeCollectionOfEncoderAsync(sourceOutputMediaType, encoderGUID);
                        // If the resource is absent or of another type, the result is discarded
                        // and errorText is left as it was.
                        XmlDataProvider? lEncoderModeProvider = Resources["XmlAudioEncoderModeProvider"] as XmlDataProvider;
                        if (null != lEncoderModeProvider)
                        {
                            // Parsing happens on the UI thread here, straight into the provider's
                            // document.
                            lEncoderModeProvider.Document = new XmlDocument();
                            lEncoderModeProvider.Document.LoadXml(mediaTypeCollection);
                            ((ScreenRecorderViewModel)DataContext).errorText = null;

                            lEncoderControl = null;
                            return;
                        }
                    }
                    catch (Exception ex) { ((ScreenRecorderViewModel)DataContext).errorText = ex.Message; }
                }
            }
        }

        /// <summary>
        /// The dialog opens at the current folder when that folder exists. Cancel leaves the text
        /// untouched, and only a selected path that exists is written back.
        /// </summary>
        public void showChangeFolder()
        {
            try
            { 
                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = "Please select output folder";
                
                if (Directory.Exists(carpeta.Text))
                {
                    dialog.SelectedPath = carpeta.Text;
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                if (System.IO.Directory.Exists(dialog.SelectedPath))
                {
                    this.carpeta.Text = dialog.SelectedPath;
                }
            }
            catch (Exception) { /*esclude el caso en el  que  el toponimo elegido sea inválido*/ }
        }
        
        private void Carpeta_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The path is wrapped in quotes so that a folder name with spaces reaches Explorer
                // as one argument.
                System.Diagnostics.Process.Start(@"explorer", "\"" + carpeta.Text + "\"");
            }
            catch (System.Exception) { /*esclude el caso en el  que  el toponimo elegido sea inválido*/ }
        }

        private void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try { 
            showChangeFolder();//show browse folder
            // Runs whether or not the dialog was cancelled; after a cancel it stores the unchanged
            // text again.
            Properties.Settings.Default.MyLibraryPath = carpeta.Text;
            Properties.Settings.Default.Save();
            }
            catch (Exception) { /*esclude il caso in cui la cartella di download non esista*/ }
        }
    }
}
