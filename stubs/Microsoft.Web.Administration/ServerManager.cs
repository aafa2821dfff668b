// Stands in for Microsoft.Web.Administration (IIS configuration API, Windows only, not served by
// NuGet), with only the members Beldanix.Adapter.WindowsApi names. It behaves like a machine
// without IIS: reading a site fails with the "class not registered" COM error that the caller
// treats as "IIS is not installed".
using System.Runtime.InteropServices;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        public SiteCollection Sites { get; } = new SiteCollection();
    }

    public class SiteCollection
    {
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public Site this[string name] => throw new COMException("IIS is not installed.", ClassNotRegistered);
    }

    public class Site
    {
        public string Name { get; set; }
    }
}
