/*
 * Describes a web extension by name, description and content, together with its links to groups
 * and users. The constructor fills both link collections with empty lists, so the DTO conversions
 * can enumerate them without null checks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using IpPbx.Configuration.Model.Entities;

using DM = IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
    public class WebExtension
    {
        [Required]
        [Display(Name = "Web extension ID")]
        public int WebExtensionId { get; set; }
        
        /// <summary>
        /// Under validation, Name and Description accept empty strings but not null. They are
        /// capped at 120 and 255 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(120), StringLength(120)]
        [Display(Name = "Name")]
        public string Name { get; set; }
        
        [Required(AllowEmptyStrings = true)]
        [MaxLength(255), StringLength(255)]
        [Display(Name = "Description")]
        public string Description { get; set; }
        
        /// <summary>
        /// Content has no length cap but must not be null under validation.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [Display(Name = "Content")]
        public string Content { get; set; }

        public virtual ICollection<WebExtensionGroup> WebExtensionGroups { get; set; }

        public virtual ICollection<WebExtensionUser> WebExtensionUsers { get; set; }

        public WebExtension()
        {
            WebExtensionGroups = new List<WebExtensionGroup>();
            WebExtensionUsers = new List<WebExtensionUser>();
        }
    }
}
