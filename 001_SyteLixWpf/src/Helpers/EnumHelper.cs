/*
 * Converts enum types into ID and name pairs for display, and turns a stored default payment
 * method string into an integer code. Any input it cannot read falls back to 1.
 */
using SyteLix.Data.Enums;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace SyteLix.Wpf.Helpers
{
    public static class EnumHelper
    {
        public static List<EnumItem> ToList<T>() where T : Enum
        {
            // ID is the member's integer value. Name is the member's Display attribute Name when
            // one is present, otherwise the member identifier.
            return Enum.GetValues(typeof(T)).Cast<T>().Select(e => new EnumItem
            {
                ID = Convert.ToInt32(e),
                Name = e.GetType().GetField(e.ToString())?.GetCustomAttribute<DisplayAttribute>()?.Name ?? e.ToString()
            }).ToList();
        }
        public static int ParseDefaultPaymentMethod(this string defaultMethod)
        {
            if (string.IsNullOrWhiteSpace(defaultMethod))
                return 1;

            // A numeric string such as "3" returns 3 as is, whether or not a PayMethods member has
            // that value.
            if (int.TryParse(defaultMethod, out int parsed))
                return parsed;

            if (Enum.TryParse(defaultMethod, ignoreCase: true, out PayMethods enumValue))
                return (int)enumValue;

            return 1;
        }

    }
    public class EnumItem
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }



}
