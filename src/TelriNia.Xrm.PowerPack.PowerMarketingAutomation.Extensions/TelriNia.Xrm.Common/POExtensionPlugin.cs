/*
 * Dispatches one custom message to a POExtension. It reads ExtensionName and the optional Params,
 * builds the extension whose name matches exactly, runs it with an organization service acting as
 * the calling user, and stores the returned string in Result. The constructor turns the unsecure
 * step configuration into a dictionary that only RegistrationExtension receives; the dictionary
 * stays null when that configuration is blank.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.CampaignGridExtension;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Registered on the custom message that the power pack pages call: runs the extension named in ExtensionName
    /// with Params and hands its JSON back in Result
    /// </summary>
    public class POExtensionPlugin : IPlugin
    {
        private readonly Dictionary<string, string> configParams;

        public POExtensionPlugin(string unsecureConfig, string secureConfig)
        {
            if (!string.IsNullOrWhiteSpace(unsecureConfig))
            {
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, a DTD in the configuration cannot fetch external resources
                // while it loads.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(unsecureConfig);

                configParams = new Dictionary<string, string>();
                foreach (XmlNode node in xDoc.DocumentElement.ChildNodes)
                {
                    // Only the root's direct children are read, each keyed by element name with
                    // trimmed text, and a repeated name keeps its last value. For example, a child
                    // element Url with text " a " gives Url = "a".
                    configParams[node.Name] = node.InnerText.Trim();
                }
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory servicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = servicefactory.CreateOrganizationService(context.UserId);

            string extensionName = context.InputParameters["ExtensionName"] as string;
            string strParams = context.InputParameters.Contains("Params") ? context.InputParameters["Params"] as string : null;

            POExtension extension;
            switch (extensionName)
            {
                case "StepHandler":
                    extension = new StepHandler();
                    break;
                case "GetAutomationCampaign":
                    extension = new GetAutomationCampaign();
                    break;
                case "RegistrationExtension":
                    extension = new RegistrationExtension(configParams);
                    break;
                default:
                    // Names are case-sensitive, and a non-string ExtensionName arrives as null and
                    // lands here too.
                    throw new InvalidPluginExecutionException("Unknown extension: " + extensionName);
            }

            context.OutputParameters["Result"] = extension.Execute(strParams, serviceProvider, service);
        }
    }
}
