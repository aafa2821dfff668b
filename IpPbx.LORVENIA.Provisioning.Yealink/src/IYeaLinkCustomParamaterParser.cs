/*
 * Declares two ways to turn a config file into a list of custom parameter entries for a device
 * context: one takes an int-keyed dictionary of strings, the other a stream reader.
 */
using IpPbx.LORVENIA.Provisioning.Model;
using System.Collections.Generic;
using System.IO;

namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    public interface IYeaLinkCustomParamaterParser
    {
        IList<CustomParameterConfigInformation> ParseConfigfile(Dictionary<int, string> configFile, DeviceContext deviceContext);

        IList<CustomParameterConfigInformation> ParseConfigfile(StreamReader configFile, DeviceContext deviceContext);

    }
}
