using System.Runtime.Serialization;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models
{
    /// <summary>
    /// All actions must derive from this base class
    /// </summary>
    [DataContract]
    public abstract class BaseAction
    {
        /// <summary>
        /// Message to return if the execute operation is not successful
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Protected, so only derived actions construct it. Nothing is initialised here, so Message
        /// stays null until an action sets it.
        /// </summary>
        protected BaseAction()
        {
            
        }

        /// <summary>
        /// All actions must implement this performing their desired action to the given CRM records
        /// </summary>
        /// <param name="service"></param>
        /// <param name="regarding"></param>
        /// <returns></returns>
        public abstract bool Execute(IOrganizationService service, EntityReference regarding);
    }
}
