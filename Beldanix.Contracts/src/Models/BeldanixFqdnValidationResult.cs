/*
 * BeldanixValidationDataIsNull shares value 1 with NotInitialized, so the two compare equal.
 */
namespace Beldanix.Contracts.Models
{
#region Enums

public enum BeldanixFqdnValidationResult
{
    Ok,
    NotInitialized,
    FqdnChanged,
    BeldanixValidationDataIsNull = NotInitialized
}

#endregion
}
