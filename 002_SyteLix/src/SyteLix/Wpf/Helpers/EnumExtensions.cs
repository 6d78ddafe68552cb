/*
 * Returns an enum value's DisplayAttribute Name, or the value's ToString when that attribute or
 * its Name is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Wpf.Helpers;

public static class EnumExtensions
{
    public static string GetDisplayName(this Enum enumValue)
    {
        return enumValue.GetType()
            .GetField(enumValue.ToString())!
            .GetCustomAttributes(typeof(DisplayAttribute), false)
            .FirstOrDefault() is DisplayAttribute attribute
            ? attribute.Name ?? enumValue.ToString()
            : enumValue.ToString();
    }
}
