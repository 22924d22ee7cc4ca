namespace aTubeCatcher
{
    /// <summary>
    /// How a StreamPump ended: the whole input was copied, or a read or write failed.
    /// </summary>
    public enum StreamPumpResult
    {
        Delivered,
        Aborted
    }

    /// <summary>
    /// Called once when a pump finishes, on the thread pool.
    /// </summary>
    public delegate void StreamPumpCallback(StreamPump pump, StreamPumpResult result);
}
