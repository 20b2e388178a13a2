/*
 * Replaces a few settings values with new ones when the config file shows them as the old stored
 * value under a specific comment line. ReadFile keeps the file's raw text in a static field, and
 * Migrate uses that text once and then clears it. Each check needs both the bound entry's current
 * value and the matching text in the file. Set writes the new value and logs the change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace PackBeasts
{
    // Moves speeds that an older release left in the config file to the new ones, once.
    internal static class Speeds
    {
        /// <summary>
        /// Null when there is no config, no file or the read failed, which makes Migrate do
        /// nothing.
        /// </summary>
        private static string s_file;

        // Keeps the file's text for Migrate to test against.
        internal static void ReadFile(ConfigFile cfg)
        {
            try { s_file = cfg != null && File.Exists(cfg.ConfigFilePath) ? File.ReadAllText(cfg.ConfigFilePath) : null; }
            catch (Exception e) { s_file = null; PackBeastsPlugin.Log?.LogDebug("Settings: reading the file for old speeds failed: " + e.Message); }
        }

        // Whether the text holds the key with this value below the given comment line, with any further comment lines between them.
        internal static bool Shows(string text, string key, string value, string comment)
        {
            if (string.IsNullOrEmpty(text)) { return false; }
            // Multiline mode lets ^ and $ match at line breaks. The pattern needs the comment
            // line, then any number of lines starting with '#', then "key = value", allowing CRLF
            // endings.
            string pattern = "^" + Regex.Escape(comment) + @"\r?\n(#[^\n]*\n)*" + Regex.Escape(key)
                + " = " + Regex.Escape(value) + @"\r?$";
            return Regex.IsMatch(text, pattern, RegexOptions.Multiline);
        }

        internal static bool OldTopDefault(string text, float value)
        {
            // The value alone is not enough; the file must also show it under this exact comment
            // line.
            return value == 25f && Shows(text, "Top fly speed", "25", "# Default value: 25");
        }

        internal static bool OldTopMost(string text, float value)
        {
            return value == 30f && Shows(text, "Top fly speed", "30", "# Acceptable value range: From 5 to 30");
        }

        internal static bool Mount175Default(string text, float value)
        {
            return value == 1.15f && Shows(text, "Mount speed", "1.15", "# Default value: 1.15");
        }

        // Run once, after the settings are bound.
        internal static void Migrate()
        {
            try
            {
                string text = s_file;
                // Cleared before anything else, so a second call returns at once.
                s_file = null;
                if (string.IsNullOrEmpty(text)) { return; }

                if (Riding.TopFlySpeed != null)
                {
                    float was = Riding.TopFlySpeed.Value;
                    // An entry left at 25 under that comment becomes 30, and one at 30 under the
                    // range comment becomes 36; the else makes sure only one of these applies.
                    if (OldTopDefault(text, was))
                    {
                        Set(Riding.TopFlySpeed, 30f, "the old default");
                    }
                    else if (OldTopMost(text, was))
                    {
                        Set(Riding.TopFlySpeed, 36f, "the most it could be set to before, so now the new most");
                    }
                }
                if (MountPace.MountSpeed != null && Mount175Default(text, MountPace.MountSpeed.Value))
                {
                    Set(MountPace.MountSpeed, 1f, "PackBeasts 1.7.5's default, so back to 1, its own speed (host setting; only the top flying speed is higher)");
                }
            }
            catch (Exception e) { PackBeastsPlugin.Log?.LogDebug("Settings: moving old speeds failed: " + e.Message); }
        }

        private static void Set(ConfigEntry<float> entry, float to, string why)
        {
            // The log uses the invariant culture with up to two decimals, so 1.15 is written as
            // "1.15" and 1 as "1".
            float from = entry.Value;
            entry.Value = to;
            FileLog.Info(PackBeastsPlugin.Log, string.Format(CultureInfo.InvariantCulture,
                "Settings: {0} was {1:0.##}, {2}: it is now {3:0.##} (once; set it back if you want the old speed).",
                entry.Definition.Key, from, why, to));
        }
    }
}
