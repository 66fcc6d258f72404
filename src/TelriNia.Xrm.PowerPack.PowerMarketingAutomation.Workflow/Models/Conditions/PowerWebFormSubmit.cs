/*
 * Decides whether the regarding contact submitted a power form whose name matches a pattern within
 * a recent window, as a workflow condition. Evaluate validates WebFormName, Operator,
 * SubmittedInTheLast and Unit, derives a local cutoff from the window, and sends one FetchXML
 * query over mara_powerformsubmitted joined to mara_powerform. A true result means at least one
 * submission tied to the regarding Id through mara_contact was created after the cutoff, with a
 * form name that satisfies the operator. Query failures come back as InvalidOperationException.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    [DataContract]
    public class PowerWebFormSubmit : BaseCondition
    {
        /// <summary>
        /// The Name of the web form to be tested
        /// </summary>
        [DataMember]
        public String WebFormName { get; set; }

        /// <summary>
        /// The Test operator to check if the web form has been submitted in the last specified amout of time
        /// (like|not Like)
        /// </summary>
        [DataMember]
        public String Operator { get; set; }

        /// <summary>
        /// The ammount of time to see if the web form has been submitted.
        /// </summary>
        [DataMember]
        public int SubmittedInTheLast
        { get; set; }

        /// <summary>
        /// The unit of time value for SubmittedInTheLast
        /// (Minutes | Hours | Days)
        /// </summary>
        [DataMember]
        public string Unit { get; set; }

        /// <summary>
        /// Only regardingEntity.Id is used; its LogicalName is ignored, so the Id is matched
        /// against mara_contact whatever entity it refers to.
        /// </summary>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            regardingEntity.ThrowIfEntityReferenceIsNull();

            var webFormName = this.WebFormName;
            var operatorValue = this.Operator;
            var doesContainValue = this.SubmittedInTheLast;
            var unitValue = this.Unit;

            if (string.IsNullOrWhiteSpace(webFormName))
                throw new ArgumentNullException("webFormName", "Workflow Condition: PowerAttachmentOpen states that the property 'WebFormName' must have a value");

            if (string.IsNullOrWhiteSpace(operatorValue))
                throw new ArgumentNullException("operatorValue", "Workflow Condition: PowerAttachmentOpen states that the property 'Operator' must have a value");

            if (doesContainValue <= 0)
                throw new ArgumentException("Workflow Condition: PowerAttachmentOpen states that the property 'SubmittedInTheLast' must be greater than or equal to 0", "SubmittedInTheLast");

            if (string.IsNullOrWhiteSpace(unitValue))
                throw new ArgumentNullException("unitValue", "Workflow Condition: PowerAttachmentOpen states that the property 'Unit' must have a value");
            try
            {
                // With Unit Hours and SubmittedInTheLast 6 at 14:30 local time the cutoff is
                // 08:30; a Unit outside Minutes, Hours and Days keeps DateTime.MinValue, so no
                // submission is filtered out by date.
                var cDate = DateTime.MinValue;

                if (doesContainValue > 0)
                {
                    if (unitValue.Equals("Minutes", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddMinutes((doesContainValue * -1));
                    else if (unitValue.Equals("Hours", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddHours((doesContainValue * -1));
                    else if (unitValue.Equals("Days", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddDays((doesContainValue * -1));
                }

                // Wildcards are added only for Like, giving %Signup% for Signup; not Like or any
                // other operator text is placed in the query as written.
                if (operatorValue.Equals("Like", StringComparison.InvariantCultureIgnoreCase))
                    webFormName = "%" + webFormName + "%";

                // The cutoff uses the sortable "s" format with no zone offset, and createdon must
                // be strictly greater than it. The name condition sits inside the link-entity, so
                // it filters on the form's mara_name, and the inner join keeps only submissions
                // that have such a form.
                var fetchXml =
                    string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                      <entity name=""mara_powerformsubmitted"">
                                        <attribute name=""mara_powerformsubmittedid"" />
                                        <filter type=""and"">
                                          <condition attribute=""createdon"" operator=""gt"" value=""{0}"" />
                                          <condition attribute=""mara_contact"" operator=""eq"" value=""{1}"" />
                                        </filter>
                                        <link-entity name=""mara_powerform"" from=""mara_powerformid"" to=""mara_powerform"">
                                          <filter type=""and"">
                                            <condition attribute=""mara_name"" operator=""{2}"" value=""{3}"" />
                                          </filter>
                                        </link-entity>
                                      </entity>
                                    </fetch>", cDate.ToString("s"), regardingEntity.Id, SecurityElement.Escape(operatorValue), SecurityElement.Escape(webFormName));

                var opened = service.RetrieveMultiple(new FetchExpression(fetchXml));
                // A single matching row is enough, which is why the query selects only the id.
                return opened.Entities.Count > 0;
            }
            catch (Exception ex)
            {
                var error = "";
                // Only this HResult adds the mara_contact hint; the full text of the original
                // exception, from its ToString, is appended in every case.
                if (ex.HResult == -2146233087)
                    error =
                        "This workflow requires a custom attribute: mara_contact.  Please make sure that you have the Power Marketing Automation solution installed on this organization.";
                throw new InvalidOperationException(string.Format(@"PowerWebFormSubmit Failed: {0} {1}", error, ex));
            }
        }
    }
}
