using CaptureManagerToCSharpProxy.Interfaces;

namespace aTubeCatcher
{
    /// <summary>
    /// The audio recorder's view model: the camera recorder's view model recording audio only (no
    /// video media type is chosen, so its video branch is skipped), plus the synchronous encoder
    /// and source controls through which AudioCaptureView lists an audio encoder's modes.
    /// </summary>
    internal class AudioCaptureViewModel : DeviceCapturerViewModel
    {
        /// <summary>Synchronous view of the capture library's encoder control; set by initCaptureControl.</summary>
        public new IEncoderControl mEncoderControl;

        /// <summary>Synchronous view of the capture library's source control; set by initCaptureControl.</summary>
        public new ISourceControl mSourceControl;

        public AudioCaptureViewModel()
        {
            // -1: no video stream, so a recording holds the audio stream only.
            selectedVideoCompressedMediaTypeIndex = -1;
        }

        /// <summary>
        /// Starts creating the capture controls and device lists (see
        /// DeviceCapturerViewModel.initCaptureControl) and sets the synchronous controls at once.
        /// These reach the controls when they are called, so they work as soon as the
        /// initialisation has finished, even though the caller does not wait for it.
        /// </summary>
        public new Task<int> initCaptureControl()
        {
            mEncoderControl = new EncoderControl(this);
            mSourceControl = new SourceControl(this);
            return base.initCaptureControl();
        }

        /// <summary>Answers through the view model's asynchronous encoder control.</summary>
        private sealed class EncoderControl : IEncoderControl
        {
            private readonly DeviceCapturerViewModel _owner;

            public EncoderControl(DeviceCapturerViewModel owner)
            {
                _owner = owner;
            }

            public bool getMediaTypeCollectionOfEncoder(object NComPtrObject, Guid clsidEncoder, out string MediaTypeCollection)
            {
                MediaTypeCollection = null;
                IEncoderControlAsync control = _owner.mEncoderControl;
                if (control == null || NComPtrObject == null)
                    return false;
                // Run on the thread pool so that a continuation posted back to the calling (UI)
                // thread cannot deadlock the wait.
                MediaTypeCollection = Task.Run(() => control.getMediaTypeCollectionOfEncoderAsync(NComPtrObject, clsidEncoder)).GetAwaiter().GetResult();
                if (string.IsNullOrEmpty(MediaTypeCollection))
                    return false;
                // The collection lists the encoder's modes as Group elements; none means the
                // encoder does not take this media type.
                var document = new XmlDocument();
                document.LoadXml(MediaTypeCollection);
                return document.DocumentElement?.SelectSingleNode("Group") != null;
            }
        }

        /// <summary>Answers through the view model's asynchronous source control.</summary>
        private sealed class SourceControl : ISourceControl
        {
            private readonly DeviceCapturerViewModel _owner;

            public SourceControl(DeviceCapturerViewModel owner)
            {
                _owner = owner;
            }

            public bool getSourceOutputMediaType(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, out object MediaType)
            {
                MediaType = null;
                ISourceControlAsync control = _owner.mSourceControl;
                if (control == null || string.IsNullOrEmpty(SymbolicLink))
                    return false;
                MediaType = Task.Run(() => control.getSourceOutputMediaTypeAsync(SymbolicLink, StreamIndex, MediaTypeIndex)).GetAwaiter().GetResult();
                return MediaType != null;
            }
        }
    }
}
