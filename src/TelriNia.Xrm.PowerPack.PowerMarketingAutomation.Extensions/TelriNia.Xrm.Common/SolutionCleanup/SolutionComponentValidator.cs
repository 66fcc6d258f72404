/*
 * A plugin that blocks an operation while components depending on a package still exist. Its XML
 * step configuration names the package, the settings table and fields, and the message used to
 * find the record. On each execution the XML is parsed into a CleanUpExtensionConfig, which is
 * passed to a ComponentValidator. If the validator reports that any component exists, the plugin
 * throws and the operation is stopped.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Xml;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class SolutionComponentValidator : IPlugin
    {
        private string unsecureConfig;

        /// <summary>
        /// Dataverse passes the step's unsecure and secure configuration strings when it creates
        /// the plugin. Only the unsecure string is kept.
        /// </summary>
        public SolutionComponentValidator(string unsecureConfig, string secureConfig)
        {
            this.unsecureConfig = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory servicefactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Queries run with the permissions of the user who triggered the operation.
            IOrganizationService service = servicefactory.CreateOrganizationService(context.UserId);
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));


            string powerPackName = string.Empty;
            string entityName = string.Empty;
            string entityIdField = string.Empty;
            string nameField = string.Empty;
            string valueField = string.Empty;
            string cleanupExtensionMessage = string.Empty;

            // The empty strings act as defaults, so any element missing from the XML yields an
            // empty value.
            CleanUpExtensionConfig config = ParseConfig(unsecureConfig, powerPackName, entityName, entityIdField, nameField, valueField, cleanupExtensionMessage);

            ComponentValidator validator = new ComponentValidator(config.powerPackName, config.entityName, config.nameField, config.valueField, config.cleanupExtensionMessage);

            if (validator.AnyExist(service))
                validator.RaiseError(config.powerPackName);
        }

        /// <summary>
        /// Strings are passed by value, so assigning to the parameters only fills the returned
        /// object. The callers' variables stay unchanged.
        /// </summary>
        protected CleanUpExtensionConfig ParseConfig(string xml, string powerPackName, string entityName, string entityIdField, string nameField, string valueField, string cleanupExtensionMessage)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // With no resolver set, the document loads without fetching external entities or
                // DTDs.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(xml);

                // Only direct children of the root element are read. Matching on names is
                // case-sensitive, unknown elements are ignored, and a repeated element keeps its
                // last value. For example, <config><entityName> x </entityName></config> yields
                // entityName "x".
                foreach (XmlNode node in xDoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "powerPackName":
                            powerPackName = node.InnerText.Trim();
                            break;
                        case "entityName":
                            entityName = node.InnerText.Trim();
                            break;
                        case "entityIdField":
                            entityIdField = node.InnerText.Trim();
                            break;
                        case "nameField":
                            nameField = node.InnerText.Trim();
                            break;
                        case "valueField":
                            valueField = node.InnerText.Trim();
                            break;
                        case "cleanupExtensionMessage":
                            cleanupExtensionMessage = node.InnerText.Trim();
                            break;
                    }
                }
                CleanUpExtensionConfig response = new CleanUpExtensionConfig();

                response.powerPackName = powerPackName;
                response.entityName = entityName;
                response.entityIdField = entityIdField;
                response.nameField = nameField;
                response.valueField = valueField;
                response.cleanupExtensionMessage = cleanupExtensionMessage;

                return response;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Error parsing the xml configuration.", ex);
            }
        }
    }
}
