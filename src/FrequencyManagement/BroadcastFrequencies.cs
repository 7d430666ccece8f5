/*
 * Maps a few fixed frequencies to display names; a frequency string counts as broadcast exactly
 * when it has a name here. The text is parsed with the invariant culture, whatever the user's
 * locale.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FrequencyManagement
{
    /// <summary>
    /// Frequencies that no controller owns but pilots may tune: emergency and air-to-air.
    /// </summary>
    public static class BroadcastFrequencies
    {
        private static readonly Dictionary<double, string> displayNames = new Dictionary<double, string>
        {
            { 121.5d, "Guard" },
            { 122.75d, "Air to Air" },
            { 123.45d, "Air to Air" }
        };

        public static bool IsBroadcastFrequency(string frequency)
        {
            return TryGetDisplayName(frequency, out _);
        }

        public static bool TryGetDisplayName(string frequency, out string displayName)
        {
            displayName = null;
            // The parsed value is rounded to three decimals before lookup, so "121.5", "121.500"
            // and "121.4999" all give "Guard". Text that fails to parse, such as "121,5", returns
            // false and leaves displayName null.
            return double.TryParse(frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && displayNames.TryGetValue(System.Math.Round(value, 3), out displayName);
        }
    }
}
