using System;
using System.Linq;

namespace IpPbx.Configuration.Model
{
    public static class EntityOperations
    {
        /// <summary>
        /// Copies the scalar property values (value types, strings, byte arrays) of source onto
        /// target; navigation properties stay as they are.
        /// </summary>
        public static void ApplyPropertyValues<T>(T target, T source) where T : class
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var type = property.PropertyType;
                if (type.IsValueType || type == typeof(string) || type == typeof(byte[]))
                {
                    property.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
