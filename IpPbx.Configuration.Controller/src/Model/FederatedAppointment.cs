using System;
using System.ComponentModel.DataAnnotations;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Model
{
    /// <summary>
    /// Represents the federated appointment.
    /// </summary>
    public class FederatedAppointment
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [Required]
        [Display(Name = "Id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the event ID.
        /// </summary>
        /// <value>
        /// The event ID.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(250)]
        [StringLength(250)]
        [Display(Name = "Event ID")]
        public string EventId { get; set; }

        /// <summary>
        /// Gets or sets the user oid.
        /// </summary>
        /// <value>
        /// The user oid.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
        [Display(Name = "User oid")]
        public string UserOid { get; set; }

        /// <summary>
        /// Gets or sets the header.
        /// </summary>
        /// <value>
        /// The header.
        /// </value>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(1265)]
        [StringLength(1265)]
        [Display(Name = "Header")]
        public string Header { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>
        /// The start time.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Start time")]
        public DateTimeOffset StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>
        /// The end time.
        /// </value>
        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "End time")]
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// Gets or sets the show as.
        /// </summary>
        /// <value>
        /// The show as.
        /// </value>
        [Required]
        [Display(Name = "Show as")]
        public ShowAs ShowAs { get; set; }

        /// <summary>
        /// Gets or sets the sensitivity.
        /// </summary>
        /// <value>
        /// The sensitivity.
        /// </value>
        [Required]
        [Display(Name = "Sensitivity")]
        public Sensitivity Sensitivity { get; set; }

        /// <summary>
        /// Gets or sets the series master ID.
        /// </summary>
        /// <value>
        /// The series master ID.
        /// </value>
        [MaxLength(250)]
        [StringLength(250)]
        [Display(Name = "Series master ID")]
        public string SeriesMasterId { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [Display(Name = "Type")]
        public EventType Type { get; set; }
    }
}
