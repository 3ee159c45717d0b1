using System.ComponentModel;

namespace CECommon
{
    public static class EnumHelper
    {
        /// <summary>Each value of the enum with its [Description] text, or its name when it has none.</summary>
        public static List<KeyValuePair<T, string>> GetAllValuesAndDescriptions<T>() where T : struct, Enum
        {
            return Enum.GetValues<T>().Select(v => new KeyValuePair<T, string>(v,
                typeof(T).GetField(v.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description
                ?? v.ToString())).ToList();
        }
    }
}
