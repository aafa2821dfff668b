/*
 * Describes one calendar appointment of a user from a federation endpoint: a header, start and end
 * times with their offsets, how the time is shown, and its sensitivity.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class UserAppointment
    {
        [Required]
        [Display(Name = "Id")]
        public int Id { get; set; }

        /// <summary>
        /// Header may be empty but not null and holds at most 1265 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(1265)]
        [StringLength(1265)]
        [Display(Name = "Header")]
        public string Header { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "Start time")]
        public DateTimeOffset StartTime { get; set; }

        [Required]
        [DataType(DataType.DateTime)]
        [Display(Name = "End time")]
        public DateTimeOffset EndTime { get; set; }

        [Required]
        [Display(Name = "Show as")]
        public ShowAs ShowAs { get; set; }

        [Required]
        [Display(Name = "Sensitivity")]
        public Sensitivity Sensitivity { get; set; }

        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        /// <summary>
        /// Together with UserId, this names the user and the kind of endpoint, as in
        /// FederatedIdentityListEntry.
        /// </summary>
        [Required]
        [Display(Name = "Federation endpoint type")]
        public FederationEndpointType FederationEndpointType { get; set; }
    }

}
