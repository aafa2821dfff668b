// The namespace RemoteConnectorCertificateViewModel imports; it uses nothing from it.
namespace Beldanix.Desktop.Extensions
{
}
