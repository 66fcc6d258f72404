using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using System.Security;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    /// <summary>
    /// Class that defines the the Does Event Register Condition. This class will allow Event Name,and Operator to be evaluated against the incoming crm entity
    /// The evaluation will be useful to check if the contact has registered for a given event. 
    /// The class has a single property EventName and operator.
    /// </summary>
    [DataContract()]
    public class PowerZapEventRegistered : BaseCondition
    {
        [DataMember()]
        public string EventName { get; set; }

        [DataMember()]
        public string Operator { get; set; }

        /// <summary>
        ///  The Following function accepts organisatio service and contact as in the crm as parameters 
        ///  and will perform the evaluation against the properties defined in the step.
        ///  It will take the contact id, event name and operator.
        ///  It will query the zap based registrant entity to check if
        ///  a given entity has/hasn't registered for a given event. 
        /// </summary>
        /// <param name="service">
        /// organisation service object based on the target CRM instance.
        ///  </param>
        /// <param name="regardingEntity">
        /// Incoming CRM contact that will be used to evaluate the condition.
        /// </param>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            //get the incoming properties.
            var eventName = EventName;
            var oper = Operator;

            //check for empty argument exceptions.
            if (string.IsNullOrWhiteSpace(eventName)) throw new ArgumentNullException("eventName");
            if (string.IsNullOrWhiteSpace(oper)) throw new ArgumentNullException("operator");

            // Both checks above sit outside the try, so a missing EventName or Operator reaches
            // the caller as an ArgumentNullException, unwrapped.
            try
            {
                //adding % for like operator
                if (oper.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    eventName = "%" + eventName + "%";
                }

                //as the zap based registered entity inherits from contact, the fetchxml is created for contact entity
                var sFetchXml = string.Format(@"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'>
                                                <entity name='powerzapbasedregistrant'> 
                                                 <attribute name='powerzapbasedregistrantid' /> 
                                                    <link-entity name='powerzapbasedevent' from='new_zapevent_contactsid' to='new_zapevent_contactsid' alias='ac' link-type='inner'>
                                                     <filter type='and'>
                                                        <condition attribute='powerzapbasedeventname' operator='{1}' value='{2}' />
                                                        </filter>
                                                    </link-entity> 
                                                <filter> 
                                                 <condition attribute='powerzapbasedregistrantid' operator='eq' value='{0}' />
                                                </filter> 
                                                </entity> 
                                             </fetch>", regardingEntity.Id, SecurityElement.Escape(oper), SecurityElement.Escape(eventName));

                var fetchExp = new FetchExpression(sFetchXml);

                if (service.RetrieveMultiple(fetchExp).Entities.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                var offlineResult = "";
                // Only this HResult adds the offline note. Other failures leave it empty.
                if (e.HResult == -2146233087)
                {
                    offlineResult = "\n \n This procedure is not available for offline use.";
                }
                // The exception text comes from its ToString, and it is not set as InnerException.
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the DoesEventRegister condition. Browser Error : {0} \n CRM : {1}", offlineResult, e));
            }
        }

        // DataContract and DataMember is meant for serialization
    }
}
