/*
 * Builds fixed-width sleep text: the trimmed label followed by 'Z' fill up to cellCount
 * characters, recording how many leading cells hold the label.
 */
using System;

namespace BririVel
{
    internal static class SleepDisplayPolicy
    {
        internal static Layout Create(string localizedLabel, int cellCount)
        {
            if (cellCount <= 0) return new Layout(string.Empty, 0);

            // Trailing Z or z are stripped from the label; e.g. "Schlaf" with 8 cells gives
            // "SchlafZZ" and LabelLength 6, and a label longer than cellCount is cut to fit.
            string usable = (localizedLabel ?? string.Empty).Trim()
                .TrimEnd('Z', 'z');
            int labelLength = Math.Min(usable.Length, cellCount);
            string padded = (usable + new string('Z', cellCount)).Substring(0, cellCount);
            return new Layout(padded, labelLength);
        }

        internal sealed class Layout
        {
            internal string Text { get; }
            internal int LabelLength { get; }
            internal Layout(string text, int labelLength)
            {
                Text = text;
                LabelLength = labelLength;
            }
        }
    }
}
