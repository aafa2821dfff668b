/*
 * Declares an empty public class whose constructor does nothing and holds no state.
 */
using System.ServiceModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using SWConfigDataSharedLib.Server;

namespace RenviLix.Server
{
  public class IFBSetup
  {
    public IFBSetup()
    {

    }
  }
}
