/*
 * Walks the Entity Framework change tracker and, for each added or modified entity, replaces nulls
 * in its writable public properties with a per-type default. FixNullValues selects the entries,
 * FixEntity reads each property by reflection, and GetDefaultValue picks the replacement. Call it
 * before saving so that the filled values are the ones written.
 */
using SyteLix.Data.Context;
using System;
using System.Linq;

namespace SyteLix.Data.Helpers
{
    public static class DbContextExtensions
    {
        public static void FixNullValues(this SyteLixContext context)
        {
            var entries = context.ChangeTracker
                .Entries()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added ||
                           e.State == Microsoft.EntityFrameworkCore.EntityState.Modified);

            foreach (var entry in entries)
            {
                FixEntity(entry);
            }
        }

        private static void FixEntity(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
        {
            var entity = entry.Entity;
            var properties = entity.GetType().GetProperties()
                .Where(p => p.CanWrite);

            foreach (var property in properties)
            {
                // Non-nullable value types can never be null here, so only reference and nullable
                // types go on to GetDefaultValue. For example, a null int? becomes 0 and a null
                // string becomes "".
                if (property.GetValue(entity) == null)
                {
                    var defaultValue = GetDefaultValue(property.PropertyType);
                    if (defaultValue != null)
                    {
                        property.SetValue(entity, defaultValue);
                    }
                }
            }
        }

        internal static object GetDefaultValue(Type type)
        {
            if (type == typeof(string)) return "";
            if (type == typeof(int?)) return 0;
            if (type == typeof(long?)) return 0L;
            if (type == typeof(double?)) return 0.0;
            if (type == typeof(decimal?)) return 0m;
            if (type == typeof(float?)) return 0f;
            if (type == typeof(short?)) return (short)0;
            if (type == typeof(byte?)) return (byte)0;
            if (type == typeof(bool?)) return false;
            // Date and time types get the moment of the call in local time, not a fixed minimum.
            if (type == typeof(DateTime?)) return DateTime.Now;
            if (type == typeof(DateOnly?)) return DateOnly.FromDateTime(DateTime.Now);
            if (type == typeof(TimeOnly?)) return TimeOnly.FromDateTime(DateTime.Now);
            if (type == typeof(DateTimeOffset?)) return DateTimeOffset.Now;
            if (type == typeof(Guid?)) return Guid.Empty;

            // Any other type, such as a navigation property, yields null, and the property keeps
            // its null.
            return null;
        }
    }
}
