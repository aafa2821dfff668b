namespace RenviLix.ChangeManagement.Detection
{
    using System;
    using System.Data;
    using System.Reflection;

    /// <summary>
    /// Copies values by name between the typed data set rows and the notification objects of the change
    /// detectors: every public writable property or field of the target takes the value of the source's
    /// column (a row) or property or field (any other object) of the same name; a null column sets the
    /// target's default value.
    /// </summary>
    internal static class Helper
    {
        internal static void ApplyPropertyValues(object target, object source)
        {
            if (target == null || source == null)
            {
                return;
            }
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (MemberInfo member in target.GetType().GetMembers(flags))
            {
                Type type;
                if (member is PropertyInfo property && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    type = property.PropertyType;
                }
                else if (member is FieldInfo field && !field.IsInitOnly)
                {
                    type = field.FieldType;
                }
                else
                {
                    continue;
                }

                if (!TryGetValue(source, member.Name, out object value))
                {
                    continue;
                }
                try
                {
                    value = Convert(value, type);
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    // a column of another type than the property (e.g. a short flag for a bool) is left out
                    continue;
                }
                if (member is PropertyInfo p)
                {
                    p.SetValue(target, value);
                }
                else
                {
                    ((FieldInfo)member).SetValue(target, value);
                }
            }
        }

        /// <summary>Equal contents (two nulls are equal).</summary>
        internal static bool CompareBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryGetValue(object source, string name, out object value)
        {
            value = null;
            if (source is DetectionHelper.ValueBag bag)
            {
                if (bag.Values.TryGetValue(name, out value))
                {
                    return true;
                }
                // a column "bName" fills the property "Name"
                return bag.Values.TryGetValue("b" + name, out value);
            }
            if (source is DataRow row)
            {
                if (!row.Table.Columns.Contains(name) || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                {
                    return false;
                }
                value = row[name];
                return true;
            }
            Type sourceType = source.GetType();
            PropertyInfo property = sourceType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(source);
                return true;
            }
            FieldInfo field = sourceType.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
            {
                value = field.GetValue(source);
                return true;
            }
            return false;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, value);
            }
            return System.Convert.ChangeType(value, target);
        }
    }
}
