// Namespaces that files of this part import but take nothing from (the libraries that hold them
// have no type these files use). Declaring them lets those using lines compile.
namespace IpPbxCDSSharedServiceLib.CommonModules.Service { }
namespace IpPbxCDSSharedServiceLib.CommonServiceTypes { }
namespace IpPbxCDSSharedServiceLib.Enumerations { }
namespace IpPbxCDSSharedServiceLib.PresMgr.WCF { }
namespace IpPbxCDSSharedLib.CommonModules { }
namespace IpPbxCDSSharedLib.Constants { }
namespace IpPbxDataAccessLayer { }
namespace IpPbxServiceLib { }
namespace IpPbxPresMgr.CDSClient { }
