namespace aTubeCatcher
{
    /// <summary>
    /// The two faces of the cast window: looking for a renderer, or controlling playback on one.
    /// </summary>
    public enum CastingDialogMode
    {
        DeviceFinder,
        DeviceController
    }
}
