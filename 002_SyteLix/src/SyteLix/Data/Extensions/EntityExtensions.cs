using SyteLix.Data.Helpers;

namespace SyteLix.Data.Extensions;

/// <summary>
/// The null filling of DbContextExtensions.FixNullValues for plain objects that bypass the
/// context, such as rows handed to SqlBulkCopy.
/// </summary>
public static class EntityExtensions
{
    public static void FixNullValues<T>(IEnumerable<T> items)
    {
        var props = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
        foreach (var item in items)
        {
            foreach (var p in props)
            {
                if (p.GetValue(item) == null && DbContextExtensions.GetDefaultValue(p.PropertyType) is { } value)
                    p.SetValue(item, value);
            }
        }
    }
}
