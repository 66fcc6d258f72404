using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using System.Security;


namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    /// <summary>
    /// Class that defines the the Web Traffic Visit. This class will allow Page Name, Visited, Operator, a value for time and units to be evaluated against the incoming crm entity
    /// The evaluation will be useful to check if the contact has Visited a page with certian page name, for example Visited home page in the last 4 hours. 
    /// To create 'in the last' time, user will have to select value and unit from the options.
    /// </summary>
    [DataContract()]
    public class PowerWebTrafficVisit : BaseCondition
    {
        [DataMember()]
        public string PageName { get; set; }

        [DataMember()]
        public string Operator { get; set; }

        [DataMember()]
        public int VisitedInTheLast { get; set; }

        [DataMember()]
        public string Unit { get; set; }
       
        /// <summary>
        ///  The Following function accepts organisatio service and contact as in the crm as parameters 
        ///  and will perform the evaluation against the properties defined in the step.
        ///  It will take the contact id, page visited, operator, for how long has the contact visited.
        ///  It will query the WebTrafficVisit entity (new custom entity created to log visit) to check if
        ///  a given entity has/hasn't visited for a given time. 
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
            var pageName = PageName;
            var oper = Operator;
            var visitedInTheLast = VisitedInTheLast;
            var unit = Unit;

            //check for empty argument exceptions.
            if (string.IsNullOrWhiteSpace(pageName)) throw new ArgumentNullException("pageName");
            if (string.IsNullOrWhiteSpace(oper)) throw new ArgumentNullException("operator");
            // Zero and negatives are rejected, so VisitedInTheLast must be at least 1.
            if (visitedInTheLast <= 0) throw new ArgumentException("WebTrafficVisit must be a value greater than 0");
            if (string.IsNullOrWhiteSpace(unit)) throw new ArgumentNullException("visitedInTheLast");

            // The checks above sit outside the try, so their exceptions reach the caller
            // unwrapped.
            try
            {

                // Despite its name, this is a cut-off DateTime. It stays DateTime.MinValue for any
                // unit other than minute, hour or day, and the createdon filter then admits every
                // visit.
                var timeSpan = DateTime.MinValue;

                if (visitedInTheLast > 0)
                {
                    //Calculate the time based on selected value and units.
                    if (unit.Equals("minute", StringComparison.InvariantCultureIgnoreCase))
                    {
                        timeSpan = DateTime.Now.AddMinutes(visitedInTheLast * -1);
                    }
                    else if (unit.Equals("hour", StringComparison.InvariantCultureIgnoreCase))
                    {
                        timeSpan = DateTime.Now.AddHours(visitedInTheLast * -1);
                    }
                    else if (unit.Equals("day", StringComparison.InvariantCultureIgnoreCase))
                    {
                        timeSpan = DateTime.Now.AddDays(visitedInTheLast * -1);
                    }
                }


                var typeOfEntity = "";
                //the power web traffic visit entity inherits from contact or lead depanding upon the type of endtity evalauted by the condition
                switch (regardingEntity.LogicalName)
                {
                    case "contact":
                        typeOfEntity = "powerwebtrafficvisit_contact";
                        break;

                    case "lead":
                        typeOfEntity = "powerwebtrafficvisit_lead";
                        break;
                    default:
                        break;
                }

                // "like" wraps the page name for a substring match: "home" becomes "%home%".
                if (oper.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    pageName = "%" + pageName + "%";
                }


                //fetchxml to check for the web traffic visit entity records where a entity has visited a given page in a specific time. 
                var sFetchXml = string.Format(@"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'>
                                                <entity name='powerwebtrafficvisit' enableprefiltering='1' prefilter='{0}'> 
                                                <attribute name='createdon' /> 
                                                <attribute name='powerwebtrafficvisitid' /> 
                                                <link-entity intersect='true' name='{1}' to='powerwebtrafficvisitid' from='powerwebtrafficvisitid'> 
                                                <filter> 
                                                <condition attribute='{1}id' operator='eq' value='{2}' /> 
                                                </filter> 
                                                </link-entity> 
                                                <filter> 
                                                <condition attribute='powerwebtrafficvisitpagename' operator='{3}' value='{4}' /> 
                                                <condition attribute='createdon' operator='gt' value='{0}' /> 
                                                </filter> 
                                                </entity> 
                                                </fetch>", timeSpan.ToString("s"), typeOfEntity, regardingEntity.Id, SecurityElement.Escape(oper), SecurityElement.Escape(pageName));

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
                // The exception is embedded through its ToString and is not set as InnerException.
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the Visited Page Name condition.Browser Error :- {0} \n CRM : {1}", offlineResult, e));
            }
        }
    }
    // DataContract and DataMember is meant for serialization
}
