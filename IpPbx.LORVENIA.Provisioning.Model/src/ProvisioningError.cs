using System.Net;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The HTTP answer a refused provisioning request gets.
/// </summary>
public class ProvisioningError
{
    public ProvisioningError(HttpStatusCode httpStatusCode, string errorMessage)
    {
        HttpStatusCode = httpStatusCode;
        ErrorMessge = errorMessage;
    }

    public HttpStatusCode HttpStatusCode { get; private set; }

    public string ErrorMessge { get; private set; }
}
