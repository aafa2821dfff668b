namespace Beldanix.Contracts.Models
{
using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// The name a value is declared with first. TaskType, CertificateMode and ServernameMode give
/// their values further names for other callers, and ToString() may return any of them (under
/// Mono the last), so printed values and task names are taken from here.
/// </summary>
public static class EnumName
{
    public static string FirstName<T>(this T value) where T : struct, Enum
    {
        var field = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
            .OrderBy(f => f.MetadataToken)
            .FirstOrDefault(f => value.Equals(f.GetValue(null)));
        return field?.Name ?? value.ToString();
    }
}
}
