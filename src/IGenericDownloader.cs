/*
 * Declares what the app needs from any downloader: start and stop, temp-file handling, the bound
 * media item, and status and progress values with change notification. Start and Stop have empty
 * default bodies, so an implementer that declares neither gets methods that finish at once.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    public interface IGenericDownloader: INotifyPropertyChanged
    {
        void ClearTempFiles();
        string[]? GetTempFiles();
        MediaInfo? fileInfo { get; set; }
        public async Task Start()
        {
        }
        public async Task Stop()
        {
        }
        double getPercent { get; set; }
        mediaStatus status { get; set; }
        string getStatus { get; set; }
        string statusProgress { get; set; }
    }
}
