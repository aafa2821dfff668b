// Namespaces that callers import but take no type from: RenviLix.Transport.Common (CUserEnumImpl.AddUsersAndCallLists),
// BasicDefinitions (CUserEnumImpl.ServiceUserNames), StationConfig (CIppbxServerFacadeImpl.UsersAndPhonebook) and IspLocation
// (IPortManagerFacade). They are declared so those using lines resolve.
namespace RenviLix.Transport.Common { }
namespace RenviLix.Transport.BasicDefinitions { }
namespace RenviLix.Transport.StationConfig { }
namespace RenviLix.Transport.IspLocation { }

// Imported by the transfer lists TGroupEnum.cs and TServerPropertiesGeneralEnum.cs, which take no type from
// them.
namespace SWConfigDataSharedLib.BLL { }
namespace SWConfigDataSharedLib.Datamanager { }
namespace SWConfigDataSharedLib.Types { }
namespace SWConfigDataSharedLib.Logging { }
namespace SWConfigDataLib.Types { }
namespace SWConfigDataLib.DataCache { }
namespace IpPbxCDSSharedLib.Common { }
namespace IpPbxCDSSharedLib.Sec { }
