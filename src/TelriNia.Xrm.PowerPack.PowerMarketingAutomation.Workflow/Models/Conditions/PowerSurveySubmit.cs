/*
 * Decides whether the regarding contact submitted a survey whose name matches a pattern within a
 * recent window, as a workflow condition. Evaluate checks SurveyName, Operator, SubmittedInTheLast
 * and Unit, and converts the window into a local cutoff time. It then runs one FetchXML query over
 * mara_surveysubmitted, joined to mara_survey through the mara_survey lookup. It returns true when
 * any submission for the regarding Id was created after the cutoff and its survey's mara_name
 * satisfies the operator.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    [DataContract]
    public class PowerSurveySubmit : BaseCondition
    {
        /// <summary>
        /// The Name of the survey to be tested
        /// </summary>
        [DataMember]
        public String SurveyName { get; set; }

        /// <summary>
        /// The Test operator to check if the survey has been submitted in the last specified amout of time
        /// (like|not Like)
        /// </summary>
        [DataMember]
        public String Operator { get; set; }

        /// <summary>
        /// The ammount of time to see if the survey has been submitted.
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
        /// The regarding Id is compared with mara_contact on the submission, while the name test
        /// runs on the joined survey record, so the survey's name is what is matched, not the
        /// submission's.
        /// </summary>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            regardingEntity.ThrowIfEntityReferenceIsNull();

            var surveyName = this.SurveyName;            
            var operatorValue = this.Operator;
            var doesContainValue = this.SubmittedInTheLast;
            var unitValue = this.Unit;

            if (string.IsNullOrWhiteSpace(surveyName))
                throw new ArgumentNullException("surveyName", "Workflow Condition: PowerAttachmentOpen states that the property 'SurveyName' must have a value");
            
            if (string.IsNullOrWhiteSpace(operatorValue))
                throw new ArgumentNullException("operatorValue", "Workflow Condition: PowerAttachmentOpen states that the property 'Operator' must have a value");

            if (doesContainValue <= 0)
                throw new ArgumentException("Workflow Condition: PowerAttachmentOpen states that the property 'SubmittedInTheLast' must be greater than or equal to 0", "SubmittedInTheLast");

            if (string.IsNullOrWhiteSpace(unitValue))
                throw new ArgumentNullException("unitValue", "Workflow Condition: PowerAttachmentOpen states that the property 'Unit' must have a value");
            try
            {
                // A Unit outside Minutes, Hours and Days leaves the cutoff at DateTime.MinValue,
                // so every submission passes the date test. Example: 2 Days at 09:00 local time
                // gives a cutoff of 09:00 two days earlier.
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

                // Only a case-insensitive Like adds wildcards, so Feedback becomes %Feedback% and
                // matches any survey name containing it. Every other operator text, including not
                // Like, reaches the query exactly as entered, and with eq the name must match in
                // full.
                if (operatorValue.Equals("Like", StringComparison.InvariantCultureIgnoreCase))
                    surveyName = "%" + surveyName + "%";

                // gt means a submission created exactly at the cutoff is left out. The escaped
                // operator and name keep the XML well formed, and the inner join drops submissions
                // that have no matching survey.
                var fetchXml =
                    string.Format(@"<fetch version=""1.0"" output-format=""xml-platform"" mapping=""logical"" distinct=""false"">
                                      <entity name=""mara_surveysubmitted"">
                                        <attribute name=""mara_surveysubmittedid"" />
                                        <filter type=""and"">
                                          <condition attribute=""createdon"" operator=""gt"" value=""{0}"" />
                                          <condition attribute=""mara_contact"" operator=""eq"" value=""{1}"" />
                                        </filter>
                                        <link-entity name=""mara_survey"" from=""mara_surveyid"" to=""mara_survey"">
                                          <filter type=""and"">
                                            <condition attribute=""mara_name"" operator=""{2}"" value=""{3}"" />
                                          </filter>
                                        </link-entity>
                                      </entity>
                                    </fetch>", cDate.ToString("s"), regardingEntity.Id, SecurityElement.Escape(operatorValue), SecurityElement.Escape(surveyName));

                var opened = service.RetrieveMultiple(new FetchExpression(fetchXml));
                if (opened.Entities.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                var error = "";
                // Every exception from the query step is wrapped in an InvalidOperationException,
                // and the mara_contact hint is added only for this HResult; the argument checks
                // above are outside the try and propagate unwrapped.
                if (ex.HResult == -2146233087)
                    error =
                        "This workflow requires a custom attribute: mara_contact.  Please make sure that you have the Power Marketing Automation solution installed on this organization.";
                throw new InvalidOperationException(string.Format(@"PowerSurveySubmit Failed: {0} {1}", error, ex));
            }
        }
    }
}
