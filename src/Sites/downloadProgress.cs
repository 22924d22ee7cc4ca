/*
 * Holds a download's byte counts and rate, and turns them into a fraction done and a readable
 * status line.
 */
namespace aTubeCatcher.Sites;

public class downloadProgress
{
    #region public fields

    public long bytesReceived;
    public long bytesToReceive;
    public long bytesPerSecond;

    #endregion public fields

    #region public methods

    /// <summary>
    /// Returns a fraction, not a percent. For example, 512 of 2048 bytes rounds to 25.00, and the
    /// method returns 0.25. A total of zero or less gives 0.
    /// </summary>
    public double GetPercentProgress()
    {
        double percent = 0;

        if (bytesToReceive > 0)
            percent = Math.Round(bytesReceived * 100.0 / bytesToReceive, 2);

        return percent / 100.0;
    }

    /// <summary>
    /// Each part picks GB, MB or KB from its own size, and values under 1024 add nothing. The line
    /// can therefore begin with " / " or hold only the percent. The 00.00 format pads two integer
    /// digits, so 1536 bytes shows "01.50 KB".
    /// </summary>
    public override string ToString()
    {
        string text = "";

        if (bytesReceived > 0)
        {
            if (bytesReceived >= (1024 * 1024 * 1024))
                text = string.Format("{0:00.00} GB", (bytesReceived / (1024.0 * 1024 * 1024)));
            else if (bytesReceived >= (1024 * 1024))
                text = string.Format("{0:00.00} MB", (bytesReceived / (1024.0 * 1024)));
            else if (bytesReceived >= 1024)
                text = string.Format("{0:00.00} KB", (bytesReceived) / 1024.0);
        }

        if (bytesToReceive > 0)
        {
            if (bytesToReceive >= (1024 * 1024 * 1024))
                text += " / " + string.Format("{0:00.00} GB", (bytesToReceive / (1024.0 * 1024 * 1024)));
            else if (bytesToReceive >= (1024 * 1024))
                text += " / " + string.Format("{0:00.00} MB", (bytesToReceive / (1024.0 * 1024)));
            else if (bytesToReceive >= 1024)
                text += " / " + string.Format("{0:00.00} KB", (bytesToReceive) / 1024.0);
        }

        if (bytesPerSecond > 0)
        {
            if (bytesPerSecond >= (1024 * 1024 * 1024))
                text += string.Format(" @ {0:00.00} GB/s", (bytesPerSecond / (1024.0 * 1024 * 1024)));
            else if (bytesPerSecond >= (1024 * 1024))
                text += string.Format(" @ {0:00.00} MB/s", (bytesPerSecond / (1024.0 * 1024)));
            else if (bytesPerSecond >= 1024)
                text += string.Format(" @ {0:00.00} KB/s", (bytesPerSecond) / 1024.0);
        }

        // The percent part is always appended, scaled back from the fraction; 0.25 shows as 25.00.
        text += ", " + string.Format(" @ {0:00.00} %", this.GetPercentProgress() * 100);

        return text;
    }
        

    #endregion public methods
}
