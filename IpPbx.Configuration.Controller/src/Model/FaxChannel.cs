/*
 * Describes one channel of a fax server: its name, status, send and receive modes, station id, and
 * reserved and default numbers. Data annotations give the validation limits and display names. The
 * channel links to its server's configuration through FaxServerConfig, alongside the ServerId
 * integer.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System.ComponentModel.DataAnnotations;
    
    public class FaxChannel
    {
        /// <summary>
        /// Sets all five strings to empty rather than null. Name and StatusString carry Required
        /// with AllowEmptyStrings, so a new channel passes those checks. Description is not set
        /// here and stays null.
        /// </summary>
        public FaxChannel()
        {
            this.Name = "";
            this.StatusString = "";
            this.StationId = "";
            this.ReservedNumbers = "";
            this.DefaultNumbers = "";
        }

        /// <summary>
        /// Required on the int ids and bool flags cannot fail, since a value type is never null.
        /// </summary>
        [Required]
        [Display(Name = "Channel ID")]
        public int ChannelId { get; set; }

        [Required]
        [Display(Name = "Server ID")]
        public int ServerId { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Description")]
        public string Description { get; set; }

        [Required]
        [Display(Name = "Status")]
        public int Status { get; set; }

        [Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
        [Display(Name = "Status string")]
        public string StatusString { get; set; }

        [Required]
        [Display(Name = "Send mode")]
        public bool SendMode { get; set; }

        [Required]
        [Display(Name = "Receive mode")]
        public bool ReceiveMode { get; set; }

        [MaxLength(64)]
        [StringLength(64)]
        [Display(Name = "Station ID")]
        public string StationId { get; set; }

        [Required]
        [Display(Name = "Reservation mode")]
        public int ReservationMode { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Reserved numbers")]
        public string ReservedNumbers { get; set; }

        [MaxLength(128)]
        [StringLength(128)]
        [Display(Name = "Default numbers")]
        public string DefaultNumbers { get; set; }

        public virtual FaxServerConfig FaxServerConfig { get; set; }
    }
}
