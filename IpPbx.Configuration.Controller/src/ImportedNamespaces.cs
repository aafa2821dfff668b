// Namespaces that files of this part (and the linked 002 AdminNote.cs) import but take nothing
// from: the libraries that hold them have no type these files use. Declaring them lets those
// using lines compile.
namespace Export.Database.Migrations { }
namespace Export.Model { }
namespace IpPbx.Configuration.Controller.DataTransformation { }
namespace IpPbx.Configuration.Controller.Handler { }
namespace IpPbx.Configuration.Controller.Interfaces { }
namespace IpPbx.Configuration.Controller.Maintenance { }
namespace IpPbx.Configuration.Controller.Mapping.Serializer { }
namespace IpPbx.Configuration.Model.Cti { }
namespace IpPbx.Configuration.Model.ECLInfo { }
namespace IpPbx.Configuration.Model.Entities.ClientManagement { }
namespace IpPbx.Configuration.Model.Entities.Firewall { }
namespace IpPbx.Configuration.Model.Entities.VoiceDataRecords { }
namespace IpPbx.Configuration.Model.Exceptions { }
namespace IpPbx.Configuration.Model.Extensions { }
namespace IpPbx.Configuration.Model.Groups { }
namespace IpPbx.Configuration.Model.Request { }
namespace IpPbx.Configuration.Model.TMMInfo { }
namespace IpPbx.Configuration.Model.TTSInfo { }
namespace IpPbx.Web.Model.Mapping { }
namespace IpPbx.Cloud.RegistrationApi.Model.user { }
namespace IpPbxCDSSharedLib { }
namespace SWCDSXMLDATA { }
namespace SWConfigDataSharedLib.Cryptography { }
namespace SWConfigDataSharedLib.DataSource.Model { }
namespace SWConfigDataSharedLib.Enum { }
namespace SWConfigDataSharedLib.Model.Extensions { }
namespace SWConfigDataSharedLib.Services.DirectoryService { }
namespace SWCustomObjects { }
namespace SWSharedServices.Settings { }
namespace SW_WebServices { }

namespace IpPbx.Configuration.Model.Enumerations
{
    /// <summary>
    /// Imported with "using static" by UserDataAdapter.ViewsAndProfiles.cs, which uses none of its members.
    /// </summary>
    public static class UserCtiFeatures
    {
    }
}
