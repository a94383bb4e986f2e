/*
 * Clamps the dock's button size percent to 50 to 150 and builds a script that passes it as a
 * fraction, written with invariant culture so the decimal point is always a dot: 200 is clamped to
 * 150 and sent as 1.5.
 */
using System;
using System.Globalization;

namespace SoldeZo.Core {
    // The dock's button size as a percent, kept between Min and Max.
    internal static class ButtonSize {
        public const int Min = 50;
        public const int Max = 150;
        public const int Default = 80;

        public static int Clamp(int percent) => Math.Clamp(percent, Min, Max);

        // Checks that the page's dock script exists before calling it, so a page
        // without it is left alone.
        public static string SetScript(int percent) =>
            "window.__soldezodock&&window.__soldezodock.size&&window.__soldezodock.size("
            + (Clamp(percent) / 100.0).ToString(CultureInfo.InvariantCulture) + ")";
    }
}
