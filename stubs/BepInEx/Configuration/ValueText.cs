// Stand-in for BepInEx 5's TomlTypeConverter: setting values to and from .cfg text.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Invariant culture so files read the same on every machine; enums by name.
    /// </summary>
    internal static class ValueText
    {
        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    // Strings are written unchanged in this stub, unlike BepInEx, which escapes
                    // backslashes and line breaks in them and unescapes them when reading.
                    return value?.ToString() ?? string.Empty;
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(KeyboardShortcut))
                {
                    value = KeyboardShortcut.Deserialize(text);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text.Trim(), true);
                }
                else
                {
                    value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
