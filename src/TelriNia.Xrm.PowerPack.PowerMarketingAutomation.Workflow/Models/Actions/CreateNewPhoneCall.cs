using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    /// <summary>
    /// Class that defines the  create New PhoneCall. This class will allow phone call subject and 
    /// priority and corresponding crm entity to be passed to automatically generate a phone call activty based on values passed. 
    /// </summary>
    [DataContract()]
    public class CreateNewPhoneCall : BaseAction
    {
        [DataMember()]
        public string Subject { get; set; }

        [DataMember()]
        public string Priority { get; set; }

        /// <summary>
        /// The function accepts organisation service and entity reference object as a parameter. 
        /// This function will automatically generate a phone call for a incoming entity depending upon the parameters.  
        /// </summary>
        /// <param name="regarding">
        /// The incoming entity reference for the current crm entity for automatic activity creation.
        /// </param>
        /// <param name="service">
        /// organisation service object based on the target CRM instance.
        /// </param>
        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //Get the incoming properties
            var subject = Subject;

            //check for empty argument exceptions otherwise throw an exception. 
            if (string.IsNullOrWhiteSpace(subject)) throw new ArgumentNullException("subject");

            try
            {
                //Retrieve the incoming crm entity the parameters, so that we get the from, to, and from and to party list.
                Entity regardingEntity = service.Retrieve(regarding.LogicalName, regarding.Id,
                new ColumnSet("customerid", "ownerid"));

                // The owner is copied as a new reference with only logical name and id. It becomes
                // both the caller and the owner of the phone call.
                var from = new EntityReference(regardingEntity.GetAttributeValue<EntityReference>("ownerid").LogicalName, regardingEntity.GetAttributeValue<EntityReference>("ownerid").Id);

                //if the entity type is queue, it is set to nothing as an queue will never initiate the phone call. 
                if (from.LogicalName == "queue")
                {
                    // Queue-owned records get no phone call. True is still returned, and Message
                    // carries the reason.
                    this.Message = "Users cannot create activities for queue";
                    return true;
                }

                //Get the from party details to fill the activity party entity            
                var fromActivity = new Entity("activityparty");
                fromActivity.Attributes["partyid"] = from;
                var fromCollection = new EntityCollection();
                fromCollection.Entities.Add(fromActivity);

                //Get the to party details from the incoming regarding crm entity to perform the activity.            
                var toActivity = new Entity("activityparty");
                // The regarding record is both the recipient and the regarding object of the call.
                toActivity.Attributes["partyid"] = regarding;
                var toCollection = new EntityCollection();
                toCollection.Entities.Add(toActivity);

                //create a new entity to insert into the crm. 
                var activity = new Entity("phonecall");
                activity.Attributes["from"] = fromCollection;
                activity.Attributes["to"] = toCollection;
                activity.Attributes["regardingobjectid"] = regarding;
                activity.Attributes["subject"] = subject;
                activity.Attributes["ownerid"] = from;
                var priority = new OptionSetValue();
                // The priority name is matched exactly and case-sensitively. Any other value,
                // including null, becomes 0.
                priority.Value = GetPriorityCode(Priority);
                activity.Attributes["prioritycode"] = priority;
                service.Create(activity);

                return true;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the CreateNewEmail workflow. \n : {0}", e));
            }
        }

        // Gets the priority code because option set value is returned as a string.
        public int GetPriorityCode(string priorityName)
        {
            switch (priorityName)
            {
                case "High":
                    return 2;
                case "Normal":
                    return 1;
                default:
                    return 0;
            }
        }
    }
    // DataContract and DataMember is meant for serialization
}
