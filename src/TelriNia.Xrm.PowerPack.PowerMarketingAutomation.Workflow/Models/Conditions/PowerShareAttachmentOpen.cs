/*
 * Decides whether a shared attachment whose name matches a pattern was created within a recent
 * window and marked opened, as a workflow condition for the regarding record. Evaluate checks the
 * four settings and maps the regarding entity's logical name to the connection entity to join
 * through. It turns OpenedInTheLast and Unit into a local cutoff, rewrites the operator and name
 * for wildcard matching, and runs one FetchXML query. It returns true when any row has createdon
 * at or after the cutoff, mara_shareduniqueidentifier equal to the regarding Id, a matching
 * mara_attachmentname and a non-null mara_contactopenedat.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    [DataContract]
    public class PowerShareAttachmentOpen : BaseCondition
    {
        /// <summary>
        /// The Name of the attachment document to be tested
        /// </summary>
        [DataMember]
        public String AttachmentName { get; set; }

        /// <summary>
        /// The Test operator to check if the document has been opened in the last specified amout of time
        /// (like|not Like)
        /// </summary>
        [DataMember]
        public String Operator { get; set; }

        /// <summary>
        /// The ammount of time to see if hte documented has been opened.
        /// </summary>
        [DataMember]
        public int OpenedInTheLast
        { get; set; }

        /// <summary>
        /// The unit of time value for OpenedInTheLast
        /// (Minutes | Hours | Days)
        /// </summary>
        [DataMember]
        public string Unit { get; set; }

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            regardingEntity.ThrowIfEntityReferenceIsNull();

            var attachmentName = AttachmentName;
            var doesContainValue = OpenedInTheLast;
            var unitValue = Unit;
            var operatorValue = Operator;

            if (string.IsNullOrWhiteSpace(attachmentName))
                throw new ArgumentNullException("attachmentName",
                    "Workflow Condition: PowerShareAttachmentOpen states that the property 'AttachmentName' must have a value");

            if (string.IsNullOrWhiteSpace(operatorValue))
                throw new ArgumentNullException("operatorValue",
                    "Workflow Condition: PowerShareAttachmentOpen states that the property 'Operator' must have a value");

            if (doesContainValue <= 0)
                throw new ArgumentException(
                    "Workflow Condition: PowerShareAttachmentOpen states that the property 'OpenedInTheLast' must be greater than or equal to 0",
                    "doesContainValue");

            if (string.IsNullOrWhiteSpace(unitValue))
                throw new ArgumentNullException("unitValue",
                    "Workflow Condition: PowerShareAttachmentOpen states that the property 'Unit' must have a value");

            try
            {
                var cDate = DateTime.MinValue;
                var attachmentType = String.Empty;

                // Only mara_powerform and mara_survey set the join target; for any other logical
                // name attachmentType stays empty, so the link-entity below is emitted with an
                // empty name and a from attribute of just "id".
                switch (regardingEntity.LogicalName)
                {
                    case "mara_powerform":
                        attachmentType = "mara_powerformconnection";
                        break;
                    case "mara_survey":
                        attachmentType = "mara_surveyconnection";
                        break;
                }

                // Example: at 14:30 local time, OpenedInTheLast 3 with Unit Hours gives a cutoff
                // of 11:30; a Unit other than Minutes, Hours or Days leaves DateTime.MinValue, so
                // the createdon test passes for all rows.
                if (doesContainValue > 0)
                {
                    if (unitValue.Equals("Minutes", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddMinutes(doesContainValue*-1);
                    else if (unitValue.Equals("Hours", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddHours(doesContainValue*-1);
                    else if (unitValue.Equals("Days", StringComparison.InvariantCultureIgnoreCase))
                        cDate = DateTime.Now.AddDays(doesContainValue*-1);
                }

                // The "not Like" spelling, in any case, becomes the FetchXML operator name
                // not-like; any other text, such as eq, goes into the query unchanged.
                if (operatorValue.Equals("not Like", StringComparison.InvariantCultureIgnoreCase))
                    operatorValue = "not-like";

                // Both like forms get % on each side so the text can sit anywhere in
                // mara_attachmentname: Report becomes %Report%, and with not-like a row passes
                // only if its name does not contain Report.
                if (operatorValue.Equals("Like", StringComparison.InvariantCultureIgnoreCase) || operatorValue.Equals("not-like", StringComparison.InvariantCultureIgnoreCase))
                    attachmentName = "%" + attachmentName + "%";

                // Operator and name go through SecurityElement.Escape so characters such as & or
                // quote marks become XML entities and the query stays well formed. The link-entity
                // is an inner join, so only attachments whose mara_sharedattachmentconnectionid
                // points to a row of the chosen connection entity are counted.
                var fetchXml =
                    string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                      <entity name=""mara_sharedattachment"">
                                        <attribute name=""mara_sharedattachmentid"" />
                                        <filter type=""and"">
                                          <filter type=""and"">
                                            <condition attribute=""createdon"" operator=""ge"" value=""{0}"" />
                                            <condition attribute=""mara_shareduniqueidentifier"" operator=""eq"" value=""{4}"" />
                                            <condition attribute=""mara_attachmentname"" operator=""{1}"" value=""{2}"" />
                                          </filter>
                                          <filter type=""and"">
                                            <condition attribute=""mara_contactopenedat"" operator=""not-null"" />
                                          </filter>
                                        </filter>
                                        <link-entity name=""{3}"" from=""{3}id"" to=""mara_sharedattachmentconnectionid"">
                                          <attribute name=""{3}id"" />
                                        </link-entity>
                                      </entity>
                                    </fetch>", cDate.ToString("s"), SecurityElement.Escape(operatorValue), SecurityElement.Escape(attachmentName), attachmentType, regardingEntity.Id);

                var opened = service.RetrieveMultiple(new FetchExpression(fetchXml));

                return !(opened.Entities.Count <= 0);
            }
            catch (Exception ex)
            {
                var error = "";
                // The hint for this HResult speaks generally of a missing custom attribute; other
                // exceptions are wrapped with an empty hint, and the argument checks above run
                // outside the try and are not wrapped.
                if (ex.HResult == -2146233087)
                    error =
                        "You are missing a custom attribute used in this workflow. Please make sure that you have the Power Marketing Automation solution installed on this organization.";
                throw new InvalidOperationException(string.Format(@"PowerShareAttachmentOpen Failed: {0} {1}", error,
                    ex));
            }
        }
    }
}
