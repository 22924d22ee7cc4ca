/*
 * Implements IGenericDownloader with no-op operations. Start, Stop, Encode and ClearTempFiles do
 * nothing, and GetTempFiles returns null.
 */
using System.ComponentModel;
using System.Windows;

namespace aTubeCatcher.Sites;

internal class DashDownloader : IGenericDownloader, INotifyPropertyChanged
{
    #region public properties

    public MediaInfo fileInfo { get; set; }
    public string statusProgress { get; set; }
    public double getPercent { get; set; }
    public mediaStatus status { get; set; }
    public string getStatus { get; set; }

    #endregion public properties

    #region public methods

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event asynchronously on the WPF dispatcher so bindings update on the UI thread;
    /// with no Application, nothing is raised.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        });
    }
    
    public void Start() { }

    public void Stop() { }

    public void Encode() { }

    public void ClearTempFiles() { }

    public string[]? GetTempFiles() { return null; }

    #endregion public methods
}
