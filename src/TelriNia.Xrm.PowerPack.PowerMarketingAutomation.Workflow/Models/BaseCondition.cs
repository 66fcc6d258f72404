using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models
{
    /// <summary>
    /// All conditions must derive from this base class
    /// </summary>
    [DataContract]
    public abstract class BaseCondition
    {
        /// <summary>
        /// All conditions must implement this performing their desired evaluation 
        /// </summary>
        /// <param name="service"></param>
        /// <param name="regardingEntity"></param>
        /// <returns></returns>
        public abstract bool Evaluate(IOrganizationService service, EntityReference regardingEntity);
    }
}
