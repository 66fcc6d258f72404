/*
 * Decides whether a mara_sentsms record linked to the regarding record through mara_contact was
 * created within a recent window, as one workflow condition built on BaseCondition. Evaluate
 * validates the two window settings and turns them into a local cutoff time. It then builds a
 * FetchXML query from the record's Id and that cutoff, and returns true when the organization
 * service finds at least one match. Failures inside the query step come back as an
 * InvalidOperationException carrying the original exception text.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    /// <summary>
    /// DataContract and DataMember let ReceivedInTheLast and Unit be written and read by
    /// DataContractSerializer, which is how the condition's settings travel.
    /// </summary>
    [DataContract]
    public class PowerSMSMessageReceived : BaseCondition
    {
        /// <summary>
        /// The amount of time to see if the message has been received.
        /// </summary>
        [DataMember]
        public int ReceivedInTheLast
        { get; set; }

        /// <summary>
        /// The unit of time value for ReceivedInTheLast
        /// (Minutes | Hours | Days)
        /// </summary>
        [DataMember]
        public string Unit
        { get; set; }
        /// <summary>
        /// Reads only the Id of regardingEntity, never its LogicalName, so the Id is compared with
        /// mara_contact whatever entity type the reference names.
        /// </summary>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            regardingEntity.ThrowIfEntityReferenceIsNull();
            int doesContainValue = this.ReceivedInTheLast;
            string unitValue = this.Unit;

            // Zero and negative windows stop here, before any time arithmetic or query runs.
            if (doesContainValue <= 0)
                throw new ArgumentException("Workflow Condition: PowerSMSMesageRecieved states that the property 'ReceivedInTheLast' must be greater than or equal to 0", "doesContainValue");

            if (string.IsNullOrWhiteSpace(unitValue))
                throw new ArgumentNullException("unitValue", "Workflow Condition: PowerSMSMesageRecieved states that the property 'Unit' must have a value");
            try
            {
                // Unit is compared ignoring case; if it matches none of Minutes, Hours or Days the
                // cutoff stays DateTime.MinValue, and the createdon test then admits every record
                // for the contact. Example: at 14:30 local time with 90 Minutes, the cutoff is
                // 13:00.
                DateTime cDate = DateTime.MinValue; 

                if (doesContainValue > 0)
                {
                    if (unitValue.Equals("Minutes", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddMinutes((doesContainValue * -1));
                    else if (unitValue.Equals("Hours", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddHours((doesContainValue * -1));
                    else if (unitValue.Equals("Days", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddDays((doesContainValue * -1));
                }                

                // The cutoff is written with the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss, no
                // zone offset), and ge lets a record created exactly at the cutoff count.
                var fetchXml = string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                                                <entity name=""mara_sentsms"">
                                                                  <attribute name=""mara_sentsmsid"" />
                                                                  <attribute name=""mara_name"" />
                                                                  <attribute name=""createdon"" />
                                                                  <attribute name=""mara_contact"" />
                                                                  <attribute name=""mara_sentdatetime"" />
                                                                  <order attribute=""mara_name"" descending=""false"" />
                                                                  <filter type=""and"">
                                                                    <condition attribute=""mara_contact"" operator=""eq"" value=""{0}"" />
                                                                    <condition attribute=""createdon"" operator=""ge"" value=""{1}"" />                                                                   
                                                                  </filter>
                                                                </entity>
                                                            </fetch>", regardingEntity.Id, cDate.ToString("s"));

                var opened = service.RetrieveMultiple(new FetchExpression(fetchXml));

                // Only the row count decides the result; the selected attributes and the mara_name
                // ordering do not change it.
                return opened.Entities.Count > 0;
            }
            catch (Exception ex)
            {
                var error = "";
                // Only this HResult adds the mara_contact hint, but every exception raised in the
                // try is wrapped; the argument checks above sit outside the try and propagate
                // unwrapped.
                if (ex.HResult == -2146233087)
                    error =
                        "This workflow requires a custom attribute: mara_contact.  Please make sure that you have the Power Marketing Automation solution installed on this organization.";
                throw new InvalidOperationException(string.Format(@"PowerSMSMessageReceived Failed: {0} {1}", error, ex));
            }
        }
    }
}
