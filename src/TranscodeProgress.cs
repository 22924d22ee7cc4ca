namespace aTubeCatcher
{
    /// <summary>
    /// Position of a running ffmpeg job against the length of its input, both in seconds.
    /// </summary>
    public class transcodeProgress
    {
        public double durationInSeconds;
        public double currentTimePosition;

        /// <summary>
        /// Fraction done in 0..1: 30 s of 120 s gives 0.25. A duration of 0 or less gives 0, and a
        /// position past the end gives 1.
        /// </summary>
        public double getPercentProgress()
        {
            if (durationInSeconds <= 0 || double.IsNaN(currentTimePosition))
                return 0;
            double fraction = currentTimePosition / durationInSeconds;
            if (fraction < 0)
                return 0;
            return fraction > 1 ? 1 : fraction;
        }
    }
}
