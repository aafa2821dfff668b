using System;
using System.Reflection;

namespace IpPbx.Web.Model.DataAnotations
{
    /// <summary>
    /// Marks a DateTime property with the kind its stored value has; the database keeps no kind,
    /// so contexts call Apply on every materialized entity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DateTimeKindAttribute : Attribute
    {
        public DateTimeKindAttribute(DateTimeKind kind)
        {
            Kind = kind;
        }

        public DateTimeKind Kind { get; }

        /// <summary>
        /// Sets the kind of every marked DateTime / DateTime? property of the entity.
        /// </summary>
        public static void Apply(object entity)
        {
            if (entity == null)
            {
                return;
            }

            foreach (PropertyInfo property in entity.GetType().GetProperties())
            {
                if (property.PropertyType != typeof(DateTime) && property.PropertyType != typeof(DateTime?))
                {
                    continue;
                }

                var attribute = property.GetCustomAttribute<DateTimeKindAttribute>();
                if (attribute == null || !property.CanWrite)
                {
                    continue;
                }

                var value = (DateTime?)property.GetValue(entity);
                if (value.HasValue)
                {
                    property.SetValue(entity, DateTime.SpecifyKind(value.Value, attribute.Kind));
                }
            }
        }
    }
}
