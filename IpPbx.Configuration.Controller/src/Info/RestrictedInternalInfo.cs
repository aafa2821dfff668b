/*
 * Validation models for restricted internal numbers and for their user range, user direct, group
 * range, group direct and public access prefix usages. Required(AllowEmptyStrings = true) rejects
 * only null, so an empty string passes. On each property, MaxLength and StringLength carry the
 * same limit. Display names supply the labels used in validation messages. Properties without
 * Required, such as the match fields, may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Info
{
    /// <summary>
    /// Links a user range match and a matching user number to an optional internal number ID. Only
    /// the country code and the restricted emergency number must be non-null.
    /// </summary>
    public class RestrictedInternalUserRangeUsage
    {
        [Display(Name = "Internal number ID")]
        public int? InternalNumberId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Restricted emergency number")]
        public string RestrictedEmergencyNumber { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [MaxLength(80), StringLength(80)]
        [Display(Name = "User range match")]
        public string UserRangeMatch { get; set; }

        [MaxLength(30), StringLength(30)]
        [Display(Name = "Matching user number")]
        public string MatchingUserNumber { get; set; }
    }

    /// <summary>
    /// Unlike the range form, this class has no internal number ID, and the direct match may be
    /// null.
    /// </summary>
    public class RestrictedInternalUserDirectUsage
    {
        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Restricted emergency number")]
        public string RestrictedEmergencyNumber { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [MaxLength(80), StringLength(80)]
        [Display(Name = "User direct match")]
        public string UserDirectMatch { get; set; }
    }

    /// <summary>
    /// All four properties are Required here, so none may be null, though each may be empty. The
    /// location match allows the longest value, 120 characters.
    /// </summary>
    public class RestrictedInternalPublicAccessPrefixUsage
    {
        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Restricted emergency number")]
        public string RestrictedEmergencyNumber { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(120), StringLength(120)]
        [Display(Name = "Location match")]
        public string LocationMatch { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Prefix")]
        public string Prefix { get; set; }
    }

    /// <summary>
    /// Group counterpart of the user range usage, with the same limits: 80 characters for the range
    /// match and 30 for the matching number.
    /// </summary>
    public class RestrictedInternalGroupRangeUsage
    {
        [Display(Name = "Internal number ID")]
        public int? InternalNumberId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Restricted emergency number")]
        public string RestrictedEmergencyNumber { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [MaxLength(80), StringLength(80)]
        [Display(Name = "Group range match")]
        public string GroupRangeMatch { get; set; }

        [MaxLength(30), StringLength(30)]
        [Display(Name = "Matching group number")]
        public string MatchingGroupNumber { get; set; }
    }

    /// <summary>
    /// Unlike the user direct usage, this group form keeps an optional internal number ID.
    /// </summary>
    public class RestrictedInternalGroupDirectUsage
    {
        [Display(Name = "Internal number ID")]
        public int? InternalNumberId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Restricted emergency number")]
        public string RestrictedEmergencyNumber { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [MaxLength(80), StringLength(80)]
        [Display(Name = "Group match")]
        public string GroupMatch { get; set; }
    }

    /// <summary>
    /// Forbidden is a nullable bool, so it can be true, false or unset. The country code and the
    /// number must be non-null but may be empty.
    /// </summary>
    public class RestrictedInternalNumber
    {

        [Required(AllowEmptyStrings = true)]
        [MaxLength(10), StringLength(10)]
        [Display(Name = "Country code")]
        public string CountryCode { get; set; }

        [Display(Name = "Forbidden")]
        public bool? Forbidden { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(30), StringLength(30)]
        [Display(Name = "Number")]
        public string Number { get; set; }
    }
}
