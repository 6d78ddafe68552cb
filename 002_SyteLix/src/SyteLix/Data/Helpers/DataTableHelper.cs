using System.Data;
using System.Reflection;

namespace SyteLix.Data.Helpers;

/// <summary>
/// Turns a list into a DataTable for SqlBulkCopy: one column per public scalar property, named
/// as the property and in declaration order, with nulls written as DBNull. Collections and
/// navigation properties are left out.
/// </summary>
public static class DataTableHelper
{
    public static DataTable ToDataTable<T>(this IEnumerable<T> items)
    {
        var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsScalar(p.PropertyType))
            .ToList();

        var table = new DataTable(typeof(T).Name);
        foreach (var p in props)
        {
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            table.Columns.Add(p.Name, type.IsEnum ? Enum.GetUnderlyingType(type) : type);
        }

        foreach (var item in items)
        {
            var row = table.NewRow();
            foreach (var p in props)
                row[p.Name] = p.GetValue(item) is { } v
                    ? (v.GetType().IsEnum ? Convert.ChangeType(v, Enum.GetUnderlyingType(v.GetType())) : v)
                    : DBNull.Value;
            table.Rows.Add(row);
        }
        return table;
    }

    private static bool IsScalar(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
            || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(TimeSpan)
            || t == typeof(Guid) || t == typeof(byte[]);
    }
}
