/*
 * Wraps a frame rate value and rejects null, empty or whitespace-only input.
 */
using System;

namespace aTubeCatcher.MpegDash
{
    public class FrameRate
    {
        public string RawValue { get; }

        public FrameRate(string value)
        {

            if (string.IsNullOrWhiteSpace(value))
            {

                throw new ArgumentNullException(nameof(value));

            }

            // The text is stored as given, without parsing.
            RawValue = value;

        }
    }
}
