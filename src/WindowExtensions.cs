/*
 * Centres a WPF window on the working area of the monitor it is on.
 */
namespace aTubeCatcher;

public static class WindowExtensions
{
    public static void MoveToCenter(this Window window)
    {
        if (window == null)
            throw new ArgumentNullException(nameof(window));

        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        var screen = System.Windows.Forms.Screen.FromHandle(helper.Handle);
        var screenArea = screen.WorkingArea;

        double dpiScaleFactor = 1.0;

        // Prüfen, ob CompositionTarget nicht null ist, bevor wir den Skalierungsfaktor holen
        if (PresentationSource.FromVisual(window) is { } source && source.CompositionTarget is { } target)
        {
            // M11 converts device pixels to WPF units. At 150% scaling it is about 0.667, so a
            // 1920-pixel area counts as 1280 units. Without a presentation source, the factor
            // stays 1.
            dpiScaleFactor = target.TransformFromDevice.M11;
        }

        // Adds half of the unused width to the left edge; for example, an area at 0 that is 1280
        // wide, with an 800-wide window, gives 240.
        window.Left = dpiScaleFactor * screenArea.Left + (dpiScaleFactor * screenArea.Width - window.Width) / 2;
        window.Top = dpiScaleFactor * screenArea.Top + (dpiScaleFactor * screenArea.Height - window.Height) / 2;
    }
}
