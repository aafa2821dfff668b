/*
 * Represents one global configuration value addressed by section, sub section and key name. It has
 * a GlobalConfigDataItemType and a set of typed value properties, each of which may be left null.
 */
namespace IpPbx.Configuration.Controller.Model
{
	using System;
    using System.ComponentModel.DataAnnotations;
    
    public class GlobalConfigItem
    {
        /// <summary>
        /// AllowEmptyStrings lets an empty section pass, while null still fails. All three address
        /// parts share the same 50-character limit.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Section")]
        public string Section { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Sub section")]
        public string SubSection { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Key name")]
        public string KeyName { get; set; }

        [Required]
        [Display(Name = "Value type")]
        public GlobalConfigDataItemType ValueType { get; set; }

        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Value string")]
        public string ValueString { get; set; }

        /// <summary>
        /// 2147483647 is int.MaxValue, so this limit, like the one on ValueText, puts no practical
        /// cap on length.
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Value binary")]
        public byte[] ValueBinary { get; set; }

        [Display(Name = "Value int")]
        public Nullable<int> ValueInt { get; set; }

        [Display(Name = "Value long")]
        public Nullable<long> ValueLong { get; set; }

        [Display(Name = "Value decimal")]
        public Nullable<decimal> ValueDecimal { get; set; }

        [Display(Name = "Value guid")]
        public Nullable<Guid> ValueGuid { get; set; }

        [MaxLength(2147483647)]
        [StringLength(2147483647)]
        [Display(Name = "Value text")]
        public string ValueText { get; set; }

        /// <summary>
        /// DataType only marks the value as a date and time for formatting; it adds no range check.
        /// </summary>
        [DataType(DataType.DateTime)]
        [Display(Name = "Value date time")]
        public Nullable<DateTime> ValueDateTime { get; set; }
    }
}
