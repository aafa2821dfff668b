/*
 * Collects a user's presence state: away and do-not-disturb flags, an optional away text and
 * appointment text each with an optional expiry, the user's appointments, and two switches for how
 * federated appointments affect presence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class UserPresenceData
    {
        [Required]
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [Required]
        [Display(Name = "Is away")]
        public bool IsAway { get; set; }

        [Required]
        [Display(Name = "Do not disturb")]
        public bool DoNotDisturb { get; set; }

        [MaxLength(512)]
        [StringLength(512)]
        [Display(Name = "Away text")]
        public string AwayText { get; set; }

        /// <summary>
        /// Null expiry dates are allowed; these are DateTime values without an offset, unlike the
        /// DateTimeOffset times in UserAppointment.
        /// </summary>
        [DataType(DataType.DateTime)]
        [Display(Name = "Expiration date")]
        public DateTime? ExpirationDate { get; set; }

        [MaxLength(512)]
        [StringLength(512)]
        [Display(Name = "Appointment text")]
        public string AppointmentText { get; set; }

        [DataType(DataType.DateTime)]
        [Display(Name = "Appointment expiration date")]
        public DateTime? AppointmentExpirationDate { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers need not check for null unless a caller sets it to
        /// null.
        /// </summary>
        public List<UserAppointment> Appointments { get; set; } = new List<UserAppointment>();

        [Required]
        [Display(Name = "Show me away from federated appointments")]
        public bool ShowMeAwayFromFederatedAppointments { get; set; }

        [Required]
        [Display(Name = "Show federated appointment as away text")]
        public bool ShowFederatedAppointmentAsAwayText { get; set; }
    }

}
