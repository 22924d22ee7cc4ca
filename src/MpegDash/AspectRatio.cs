/*
 * Parses an aspect ratio written as "X:Y" into two numbers and keeps the original text.
 */
using System;

namespace aTubeCatcher.MpegDash
{
    public class AspectRatio
    {
        public double X { get; }
        public double Y { get; }
        public string RawValue { get; }

        public AspectRatio(string value)
        {

            if (string.IsNullOrWhiteSpace(value))
            {

                throw new ArgumentNullException(nameof(value));

            }

            RawValue = value;
            // Each part goes through double.Parse with the current culture, so "16:9" gives X=16
            // and Y=9.
            X = double.Parse(value.Split(':')[0]);
            Y = double.Parse(value.Split(':')[1]);

        }

    }
}
