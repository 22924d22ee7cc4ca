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
        /// Fraction done: 30 s of 120 s gives 0.25; a duration of 0 or less gives 0.
        /// </summary>
        public double getPercentProgress()
        {
            return durationInSeconds > 0 ? currentTimePosition / durationInSeconds : 0;
        }
    }
}
