namespace IpPbx.LORVENIA.Provisioning.Yealink
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    using IpPbx.LORVENIA.Provisioning.Model;

    /// <summary>
    /// Represents the Yealink phone config
    /// </summary>
    public class YeaLinkCustomParamaterParser : IYeaLinkCustomParamaterParser
    {
        /// <summary>
        /// The config lines
        /// </summary>
        private Dictionary<int, string> configLines;

        /// <summary>
        /// The logger
        /// </summary>
        private ILog logger;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="YeaLinkCustomParamaterParser"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public YeaLinkCustomParamaterParser(ILog logger)
        {
            // Lines are cleared at the start of each stream parse, so one parser instance can be
            // reused.
            this.configLines = new Dictionary<int, string>();
            this.logger = logger;
        }

        /// <summary>
        /// Parses the config file
        /// </summary>
        /// <param name="configFile">The config file.</param>
        /// <param name="deviceContext">The device context.</param>
        /// <returns>The parsed config file</returns>
        public IList<CustomParameterConfigInformation> ParseConfigfile(StreamReader configFile, DeviceContext deviceContext)
        {
            var result = new List<CustomParameterConfigInformation>();
            string readLine;
            var count = 0;
            // Keys are zero-based line indices, so the dictionary keeps file order.
            this.configLines.Clear();
            while ((readLine = configFile.ReadLine()) != null)
            {
                // Lines from an earlier file were cleared above, so keys are unique.
                this.configLines.Add(count++, readLine);
            }

            return this.ParseConfigfile(this.configLines, deviceContext);
        }

        /// <summary>
        /// Parses the config file
        /// </summary>
        /// <param name="configFile">The config file.</param>
        /// <param name="deviceContext">The device context.</param>
        /// <returns>The parsed config file</returns>
        public IList<CustomParameterConfigInformation> ParseConfigfile(Dictionary<int, string> configFile, DeviceContext deviceContext)
        {
            this.logger.Trace(TraceLevel.Info, "ParseConfigfile", "()");
            IList<CustomParameterConfigInformation> result = new List<CustomParameterConfigInformation>();
            CustomParameterConfigInformation lastOverwrittenConfigInformation = null;

            foreach (var line in configFile)
            {
                if (!string.IsNullOrWhiteSpace(line.Value))
                {
                    // A boundary line closes the previous block and opens a new one.
                    if (line.Value.StartsWith("##--boundary"))
                    {
                        if (lastOverwrittenConfigInformation != null)
                        {
                            result.Add(lastOverwrittenConfigInformation);
                        }

                        lastOverwrittenConfigInformation = new CustomParameterConfigInformation();
                        lastOverwrittenConfigInformation.SetBoundaryInformation(line.Value);

                        continue;
                    }

                    // Checked after the boundary test because boundary lines also start with "##".
                    if (line.Value.StartsWith("##"))
                    {
                        // current line is comment
                        continue;
                    }

                    // Parameter lines before the first boundary are dropped.
                    if (lastOverwrittenConfigInformation != null)
                    {
                        lastOverwrittenConfigInformation.SetParameter(line.Value);
                    }
                }
            }

            // The last block has no closing boundary, so it is flushed here.
            if (lastOverwrittenConfigInformation != null)
            {
                result.Add(lastOverwrittenConfigInformation);
            }

            result = this.FilterRedundantInformation(result, deviceContext.MacAddress, deviceContext.DeviceTypeId);

            return result;
        }

        /// <summary>
        /// Filters the redundant information
        /// </summary>
        /// <param name="customConfigInformationList">The customer config information list.</param>
        /// <param name="macAddress">The mac address.</param>
        /// <param name="model">The model type.</param>
        /// <returns>The filtered list </returns>
        private IList<CustomParameterConfigInformation> FilterRedundantInformation(IList<CustomParameterConfigInformation> customConfigInformationList, string macAddress, string model)
        {
            // filter not matching devices/models
            List<CustomParameterConfigInformation> filteredList = new List<CustomParameterConfigInformation>();
            
            // Strips the "SIP-" prefix so "SIP-T46S" matches a model list entry "t46s".
            if (model.StartsWith("SIP-"))
            {
                model = model.Substring(model.IndexOf("-") + 1);
            }

            // Blocks limited to other devices or models are dropped; blocks without such a limit
            // stay.
            filteredList.AddRange(
                customConfigInformationList
                    .Where(
                        x =>
                        (x.boundaryHardwareInformation == BoundaryHardwareInformation.Devices && x.deviceList != null && !x.deviceList.Contains(macAddress.ToLower())) ||
                        (x.boundaryHardwareInformation == BoundaryHardwareInformation.Models && x.modelList != null && !x.modelList.Contains(model.ToLower()))).ToList());

            foreach (CustomParameterConfigInformation config in filteredList)
            {
                customConfigInformationList.Remove(config);
            }

            // filter existing multiple aliases
            var result = this.FilterMultipleParameterEntry(
                customConfigInformationList.Where(
                    x => x.boundaryMode == BoundaryMode.Default && x.parameter.Any()).ToList());

            result.AddRange(
                this.FilterMultipleParameterEntry(
                    customConfigInformationList.Where(
                        x => x.boundaryMode == BoundaryMode.Overwrite && x.parameter.Any()).ToList()));

            // Debug information
            this.logger.Trace(TraceLevel.Info, "FilterRedundantInformation", "Mac: {0} Modeltype: {1} Boundaries found: {2}", macAddress, model, result.Count());

            foreach (var line in result)
            {
                this.logger.Trace(TraceLevel.Info, "FilterRedundantInformation", "{0} with {1} parameter", line.originalHeaderLine, line.parameter.Count);
            }
            

            return result;
        }

        /// <summary>
        /// Filters the multiple parameter entries for parameters that have been set more than once for the specified device or the specified model
        /// </summary>
        /// <param name="customParameterConfigInformation">The custom parameter configuration information.</param>
        /// <returns>The filtered list </returns>
        private List<CustomParameterConfigInformation> FilterMultipleParameterEntry(List<CustomParameterConfigInformation> customParameterConfigInformation)
        {
            var resultList = new List<CustomParameterConfigInformation>();

            // Zero or one block can't conflict, so the input list is returned unchanged.
            if (customParameterConfigInformation.Count() <= 1)
            {
                return customParameterConfigInformation;
            }

            CustomParameterConfigInformation configInfo = new CustomParameterConfigInformation();
            List<CustomParameterConfigInformation> configInfoList = new List<CustomParameterConfigInformation>();

            // Each block is compared with all the others, which is quadratic in the block count.
            for (int i = 0; i <= customParameterConfigInformation.Count() - 1; i++)
            {
                configInfo = customParameterConfigInformation[i];
                configInfoList = new List<CustomParameterConfigInformation>(customParameterConfigInformation);

                configInfoList.Remove(configInfo);

                var result = this.CompareConfigInfo(configInfo, configInfoList);
                // Blocks whose parameters were all dropped are left out.
                if (result.parameter.Any())
                {
                    resultList.Add(result);
                }
            }

            return resultList;
        }

        /// <summary>
        /// Compares the configuration information.
        /// </summary>
        /// <param name="customInfoOrig">The customer info original.</param>
        /// <param name="customInfoToCompareList">The customer information to compare.</param>
        /// <returns>The compared config information</returns>
        private CustomParameterConfigInformation CompareConfigInfo(CustomParameterConfigInformation customInfoOrig, List<CustomParameterConfigInformation> customInfoToCompareList)
        {
            // Works on a copy so removals don't affect comparisons of other blocks.
            CustomParameterConfigInformation result = new CustomParameterConfigInformation(customInfoOrig);

            foreach (CustomParameterConfigInformation customInfoToCompare in customInfoToCompareList)
            {
                if (!result.parameter.Any())
                {
                    break;
                }

                foreach (var param in customInfoOrig.parameter)
                {
                    if (customInfoToCompare.parameter.Any(x => x.Key == param.Key))
                    {
                        // Between two device-limited blocks the one with fewer devices keeps the
                        // key; if both lists are the same size, both keep it.
                        if (customInfoOrig.deviceList.Any() && customInfoToCompare.deviceList.Any())
                        {
                            if (customInfoOrig.deviceList.Count() > customInfoToCompare.deviceList.Count())
                            {
                                result.parameter.Remove(param);
                            }
                        }
                        else if (customInfoOrig.deviceList.Any() && !customInfoToCompare.deviceList.Any())
                        {
                            // A device-specific block beats a block with no device list.
                            continue;
                        }
                        else if (!customInfoOrig.deviceList.Any() && customInfoToCompare.deviceList.Any())
                        {
                            result.parameter.Remove(param);
                        }
                        else if (customInfoOrig.modelList.Any() && customInfoToCompare.modelList.Any())
                        {
                            if (customInfoOrig.modelList.Count() > customInfoToCompare.modelList.Count())
                            {
                                result.parameter.Remove(param);
                            }
                        }
                        else if (customInfoOrig.modelList.Any() && !customInfoToCompare.modelList.Any())
                        {
                            continue;
                        }
                        else if (!customInfoOrig.modelList.Any() && customInfoToCompare.modelList.Any())
                        {
                            // A block with no model list yields the key to a model-specific one.
                            result.parameter.Remove(param);
                        }
                    }
                }
            }

            return result;
        }
    }
}
