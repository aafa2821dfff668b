/*
 * Holds one fax server's settings as a flat set of properties, each with DataAnnotations metadata
 * giving a display name and, for some, a length cap or Required rule that Validator checks.
 * Settings fall into prefixed groups: journal printing, transmit confirmation to email or printer,
 * cover page, default text and fax header fonts and margins, and the activity log. The constructor
 * gives several strings a starting value and creates an empty FaxChannels list. As a result, a
 * freshly built instance passes every attribute check with no further setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class FaxServerConfig
    {
        /// <summary>
        /// Required on a non-nullable int can never fail, because the property always has a value;
        /// the default 0 passes.
        /// </summary>
        [Required]
        [Display(Name = "Server ID")]
        public int ServerId { get; set; }

        /// <summary>
        /// AllowEmptyStrings = true makes null fail but lets "" pass; the constructor starts this
        /// at "", so a new instance is valid.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "H 323 alias")]
        public string H323Alias { get; set; }

        /// <summary>
        /// Nullable settings like this one carry no Required attribute, so null passes validation.
        /// </summary>
        [Display(Name = "Queue scan interval")]
        public int? QueueScanInterval { get; set; }

        [Display(Name = "Bps")]
        public int? Bps { get; set; }

        /// <summary>
        /// 2147483647 is int.MaxValue, so these attributes put no practical cap on the header text.
        /// </summary>
        [MaxLength(2147483647)]
        [StringLength(2147483647)]
        [Display(Name = "Fax header")]
        public string FaxHeader { get; set; }

        [Display(Name = "Dbl evel")]
        public int? DbLevel { get; set; }

        [Display(Name = "Journal incoming enabled")]
        public bool? JournalIncomingEnabled { get; set; }

        [Display(Name = "Journal outgoing enabled")]
        public bool? JournalOutgoingEnabled { get; set; }

        [Display(Name = "Journal schedule type")]
        public int? JournalScheduleType { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Journal schedule data")]
        public string JournalScheduleData { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Journal printer name")]
        public string JournalPrinterName { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Journal printer gateway")]
        public string JournalPrinterGateway { get; set; }

        /// <summary>
        /// The transmit-confirmation settings come in two parallel sets, one for email and one for
        /// printer, each with an enabled flag, a mode and a target.
        /// </summary>
        [Display(Name = "Tx conf allow attach entire fax")]
        public bool? TxConfAllowAttachEntireFax { get; set; }

        [Display(Name = "Tx conf allow keep in error faxes folder")]
        public bool? TxConfAllowKeepInErrorFaxesFolder { get; set; }

        [Display(Name = "Tx conf allow keep in sent faxes folder")]
        public bool? TxConfAllowKeepInSentFaxesFolder { get; set; }

        [Display(Name = "Tx conf all to email enabled")]
        public bool? TxConfAllToEmailEnabled { get; set; }

        [Display(Name = "Tx conf all to email mode")]
        public int? TxConfAllToEmailMode { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Tx conf all to email address")]
        public string TxConfAllToEmailAddress { get; set; }

        [Display(Name = "Tx conf all to email attachment format")]
        public int? TxConfAllToEmailAttachmentFormat { get; set; }

        [Display(Name = "Tx conf all to printer enabled")]
        public bool? TxConfAllToPrinterEnabled { get; set; }

        [Display(Name = "Tx conf all to printer mode")]
        public int? TxConfAllToPrinterMode { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Tx conf all to printer name")]
        public string TxConfAllToPrinterName { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Tx conf all to printer gateway")]
        public string TxConfAllToPrinterGateway { get; set; }

        /// <summary>
        /// The font and margin properties repeat for the cover page, default text and fax header.
        /// No range attributes apply, so any int, including a negative one, passes.
        /// </summary>
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Cover font face")]
        public string CoverFontFace { get; set; }

        [Display(Name = "Cover font size")]
        public int? CoverFontSize { get; set; }

        [Display(Name = "Cover font italic")]
        public bool? CoverFontItalic { get; set; }

        [Display(Name = "Cover font underline")]
        public bool? CoverFontUnderline { get; set; }

        [Display(Name = "Cover font weight")]
        public int? CoverFontWeight { get; set; }

        [Display(Name = "Cover margin top")]
        public int? CoverMarginTop { get; set; }

        [Display(Name = "Cover margin bottom")]
        public int? CoverMarginBottom { get; set; }

        [Display(Name = "Cover margin left")]
        public int? CoverMarginLeft { get; set; }

        [Display(Name = "Cover margin right")]
        public int? CoverMarginRight { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Cover page file")]
        public string CoverPageFile { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Cover graphic header")]
        public string CoverGraphicHeader { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Cover graphic footer")]
        public string CoverGraphicFooter { get; set; }

        /// <summary>
        /// Like ServerId, this is a non-nullable int, so Required here never fails and 0 is
        /// accepted.
        /// </summary>
        [Required]
        [Display(Name = "Activity log type")]
        public int ActivityLogType { get; set; }

        /// <summary>
        /// Null passes MaxLength and StringLength, so the path and file name may stay unset; only a
        /// set value longer than 256 or 50 characters fails.
        /// </summary>
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Activity log path")]
        public string ActivityLogPath { get; set; }

        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "Activity log file name")]
        public string ActivityLogFileName { get; set; }

        [Display(Name = "Activity log size")]
        public int? ActivityLogSize { get; set; }

        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Activity log dbs tring")]
        public string ActivityLogDbString { get; set; }

        /// <summary>
        /// DataType is a formatting hint only and adds no validation of the value.
        /// </summary>
        [DataType(DataType.DateTime)]
        [Display(Name = "Last journal print time")]
        public DateTime? LastJournalPrintTime { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Default text font face")]
        public string DefaultTextFontFace { get; set; }

        [Display(Name = "Default text font size")]
        public int? DefaultTextFontSize { get; set; }

        [Display(Name = "Default text font italic")]
        public bool? DefaultTextFontItalic { get; set; }

        [Display(Name = "Default text font underline")]
        public bool? DefaultTextFontUnderline { get; set; }

        [Display(Name = "Default text font weight")]
        public int? DefaultTextFontWeight { get; set; }

        [Display(Name = "Default text margin top")]
        public int? DefaultTextMarginTop { get; set; }

        [Display(Name = "Default text margin bottom")]
        public int? DefaultTextMarginBottom { get; set; }

        [Display(Name = "Default text margin left")]
        public int? DefaultTextMarginLeft { get; set; }

        [Display(Name = "Default text margin right")]
        public int? DefaultTextMarginRight { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Fax header font face")]
        public string FaxHeaderFontFace { get; set; }

        [Display(Name = "Fax header font size")]
        public int? FaxHeaderFontSize { get; set; }

        [Display(Name = "Fax header font italic")]
        public bool? FaxHeaderFontItalic { get; set; }

        [Display(Name = "Fax header font underline")]
        public bool? FaxHeaderFontUnderline { get; set; }

        [Display(Name = "Fax header font weight")]
        public int? FaxHeaderFontWeight { get; set; }

        /// <summary>
        /// Starts as an empty list in the constructor, so callers can add channels without creating
        /// the collection first.
        /// </summary>
        public virtual ICollection<FaxChannel> FaxChannels { get; set; }

        /// <summary>
        /// Nine strings start as "" and FaxHeader starts as its own literal. Other strings, such as
        /// JournalPrinterGateway and the ActivityLog ones, stay null, which their length checks
        /// accept.
        /// </summary>
        public FaxServerConfig()
        {
            this.H323Alias = "";
            this.FaxHeader = "N''";
            this.JournalScheduleData = "";
            this.JournalPrinterName = "";
            this.TxConfAllToEmailAddress = "";
            this.TxConfAllToPrinterName = "";
            this.CoverFontFace = "";
            this.CoverPageFile = "";
            this.CoverGraphicHeader = "";
            this.CoverGraphicFooter = "";
            this.FaxChannels = new List<FaxChannel>();
        }
    }
}
