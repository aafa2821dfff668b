/*
 * Options for a web service target: the request protocol, and a proxy choice whose members carry
 * fixed numeric values.
 */
namespace NLog.Targets
{
    public enum WebServiceProtocol
    {
        Soap11,
        Soap12,
        HttpPost,
        HttpGet,
        JsonPost,
        XmlPost,
    }

    public enum WebServiceProxyType
    {
        DefaultWebProxy = 0,
        AutoProxy = 1,
        NoProxy = 2,
        ProxyAddress = 3,
    }
}
