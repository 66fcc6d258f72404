using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    /// <summary>
    /// Class that defines the  AssignOwner for a given entity. This class will allow 
    /// owner type(user and business) and corresponding id to be passed to retrieve the
    /// incoming crm entity details to automatically update it. 
    /// </summary>
    [DataContract]
    public class AssignOwner : BaseAction
    {
        [DataMember]
        public Guid OwnerGuid { get; set; }

        /// <summary>
        /// Used as the logical name of the assignee reference, so it must name an entity type the
        /// platform accepts as an owner.
        /// </summary>
        [DataMember]
        public string OwnerType { get; set; }

        /// <summary>
        /// The function accepts organisation service and entity reference object as a parameter. 
        /// This function will execute the assign owner for a incoming entity.  
        /// </summary>
        /// <param name="regarding">
        /// The incoming entity reference for the current crm entity whose owner is assigned.
        /// </param>
        /// <param name="service">
        /// organisation service object based on the target CRM instance.
        /// </param>
        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //check for empty argument exceptions.
            if (OwnerGuid == Guid.Empty) throw new ArgumentNullException("ownerGuid");
            if (string.IsNullOrWhiteSpace(OwnerType)) throw new ArgumentNullException("ownerGuid");

            // The checks above run outside the try and reach the caller unwrapped; failures below
            // are rewrapped.
            try
            {
                //formulate the owner with incoming parameters
                var owner = new EntityReference(OwnerType, OwnerGuid);

                var assign = new AssignRequest()
                {
                    Assignee = owner,
                    Target = regarding // The incoming reference of the crm entity
                };

                //Exceute the assign request to update the owner.
                var result = (AssignResponse)service.Execute(assign);
                // Any response counts as success; a rejected assignment surfaces as an exception,
                // not as false.
                return result != null;
            }
            catch (Exception e)
            {
                // The caught exception is formatted into the message text rather than kept as
                // InnerException.
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the AssignOwner workflow. Browser Error :- {0}", e));
            }


        }

        // DataContract and DataMember is meant for serialization
    }
}
