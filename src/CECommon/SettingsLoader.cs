/*
 * Converts the inner text of one named child element into a string, bool, int, Guid or DateTime.
 * Each loader asks Read for the raw text and then parses it, so a missing required element throws
 * before any parsing.
 */
using System.Globalization;
using System.Xml;

namespace CECommon
{
    /// <summary>
    /// Reads one value from a child element of a settings node. A missing node or element gives
    /// the type's default when optional, and throws otherwise; an empty element gives the default.
    /// </summary>
    public static class SettingsLoader
    {
        public static string LoadString(XmlNode xnMain, string name, bool optional)
        {
            // A missing optional element comes back as "" rather than null, and whitespace is
            // returned untouched.
            return Read(xnMain, name, optional) ?? "";
        }

        public static bool LoadBoolean(XmlNode xnMain, string name, bool optional)
        {
            var text = Read(xnMain, name, optional)?.Trim();
            // After trimming, "1" is true and "0" false. Any other text goes to bool.Parse, so
            // "True" as ToString writes it works and "yes" throws.
            return !string.IsNullOrEmpty(text) && text != "0" && (text == "1" || bool.Parse(text));
        }

        public static int LoadInteger(XmlNode xnMain, string name, bool optional)
        {
            var text = Read(xnMain, name, optional);
            return string.IsNullOrWhiteSpace(text) ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public static Guid LoadGuid(XmlNode xnMain, string name, bool optional)
        {
            var text = Read(xnMain, name, optional);
            return string.IsNullOrWhiteSpace(text) ? Guid.Empty : Guid.Parse(text);
        }

        public static DateTime LoadDateTime(XmlNode xnMain, string name, bool optional)
        {
            var text = Read(xnMain, name, optional);
            return string.IsNullOrWhiteSpace(text) ? default : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Read(XmlNode xnMain, string name, bool optional)
        {
            // name is an XPath relative to xnMain, and only its first match is read.
            var node = xnMain?.SelectSingleNode(name);
            if (node == null && !optional)
            {
                throw new Exception($"Setting '{name}' is missing" + (xnMain == null ? "" : $" in '{xnMain.Name}'"));
            }
            return node?.InnerText;
        }
    }
}
