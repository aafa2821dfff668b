/*
 * Projects a WebExtension into three DTO shapes. The summary carries id, name and description. The
 * full form adds the content and the assigned user and group ids. The assignments form keeps only
 * the id and those assigned ids. User and group link objects are flattened to plain id lists.
 */
using System.Linq;

using WD = IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model.Extensions
{
    internal static class WebExtensionExtensions
    {
        public static WD.WebExtensionDto ToWebExtensionDto(this WebExtension webExtension)
        {
            return new WD.WebExtensionDto
            {
                WebExtensionId = webExtension.WebExtensionId,
                Name = webExtension.Name,
                Description = webExtension.Description
            };
        }

        /// <summary>
        /// Content is included only in this projection. Both Select calls enumerate
        /// WebExtensionUsers and WebExtensionGroups, so neither may be null. The WebExtension
        /// constructor sets both to empty lists, so an extension with no assignments yields empty
        /// id lists.
        /// </summary>
        public static WD.WebExtensionFullDto ToFullDto(this WebExtension webExtension)
        {
            return new WD.WebExtensionFullDto
            {
                WebExtensionId = webExtension.WebExtensionId,
                Name = webExtension.Name,
                Description = webExtension.Description,
                Content = webExtension.Content,
                WebExtensionUserIds = webExtension.WebExtensionUsers.Select(u => u.UserId).ToList(),
                WebExtensionGroupIds = webExtension.WebExtensionGroups.Select(g => g.GroupId).ToList()                
            };
        }

        /// <summary>
        /// ToList builds new lists at call time, so later changes to the extension's collections do
        /// not show up in the returned DTO.
        /// </summary>
        public static WD.WebExtensionAssignmentsDto ToAssignmentsDto(this WebExtension webExtension)
        {
            return new WD.WebExtensionAssignmentsDto
            {
                WebExtensionId = webExtension.WebExtensionId,
                WebExtensionUserIds = webExtension.WebExtensionUsers.Select(u => u.UserId).ToList(),
                WebExtensionGroupIds = webExtension.WebExtensionGroups.Select(g => g.GroupId).ToList()                
            };
        }
    }
}
