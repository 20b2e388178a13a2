// Stand-in for the mod loader (BepInEx): how setting values are written as .cfg text and read back.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    // bool, int, float, double, string, enums and KeyboardShortcut, in the invariant culture.
    public static class ConfigValueText
    {
        public static bool CanConvert(Type type)
        {
            // This stub handles far fewer types than BepInEx, which also reads and writes the
            // other integer types, decimal, and Unity's vectors, colours and quaternions.
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(double)
                || type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsEnum;
        }

        public static string ToText(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return ((double)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            throw new ArgumentException("Type " + type + " can't be written to a config file.");
        }

        // Throws when the text isn't a value of the type.
        public static object ToValue(string text, Type type)
        {
            text = text ?? "";
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text.Trim());
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            if (type == typeof(float))
            {
                return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(int))
            {
                return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Trim(), true);
            }
            throw new ArgumentException("Type " + type + " can't be read from a config file.");
        }

        // A string stays on one line: backslashes, line breaks and tabs are written as \\, \n, \r, \t.
        public static string Escape(string s)
        {
            // BepInEx also escapes quotes and control characters such as \0, \a, \b, \v and \f;
            // this stub escapes only these four.
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        // Undoes Escape; a backslash before any other character stays as it is.
        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    string with = next == '\\' ? "\\" : next == 'n' ? "\n" : next == 'r' ? "\r" : next == 't' ? "\t" : null;
                    if (with != null)
                    {
                        sb.Append(with);
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
