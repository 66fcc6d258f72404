/*
 * Decides whether the regarding record has an email whose subject matches a stored pattern, whose
 * open count is above zero and which was created inside a recent time window. The four data-member
 * properties are read from serialized step data and checked in Evaluate. They are then turned into
 * a lower bound on createdon and a subject filter, which are sent as a single FetchXML query. Any
 * failure after validation is rethrown as an InvalidOperationException carrying a
 * resource-formatted message.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    /// <summary>
    /// This condition determines if the CRM email record has been opened for the given amount of time
    /// </summary>
    [DataContract]
    public class PowerEmailOpen : BaseCondition
    {
        /// <summary>
        /// The subject of the email
        /// </summary>
        [DataMember]
        public string Subject { get; set; }
        /// <summary>
        /// Like, Equals, or Starts With
        /// </summary>
        [DataMember]
        public string Operator { get; set; }
        /// <summary>
        ///  How long after sending is required for this condition to be true
        /// </summary>
        [DataMember]
        public int OpenedInTheLast { get; set; }
        /// <summary>
        /// Minutes, Hours, or Days
        /// </summary>
        [DataMember]
        public string Unit { get; set; }


        /// <summary>
        /// Evaluate if the email has been opened in the given amount of time
        /// </summary>
        /// <param name="service"></param>
        /// <param name="regardingEntity"></param>
        /// <returns></returns>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            // Validation runs before the try block, so these argument exceptions reach the caller
            // as they are instead of being wrapped in the InvalidOperationException below.
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            // Local copies are changed below (the subject may gain wildcards), so the serialized
            // properties stay as they were for any later Evaluate call.
            var temp_subject = Subject;
            var temp_operator = Operator;
            var temp_openedInTheLast = OpenedInTheLast;
            var temp_unit = Unit;

            if (string.IsNullOrWhiteSpace(temp_subject)) throw new ArgumentNullException(Resources.Resources.condition_resource_param_name, Resources.Resources.condition_empty_email);
            if (string.IsNullOrWhiteSpace(temp_operator)) throw new ArgumentNullException(Resources.Resources.condition_resource_param_name, Resources.Resources.condition_empty_operator);
            // Zero or negative counts are rejected here, so the window below is always computed
            // from a positive count.
            if (!(temp_openedInTheLast > 0)) throw new ArgumentException(Resources.Resources.condition_open_greater_than_zero, Resources.Resources.condition_resource_param_name);
            if (string.IsNullOrWhiteSpace(temp_unit)) throw new ArgumentNullException(Resources.Resources.condition_resource_param_name, Resources.Resources.condition_empty_unit);
            try
            {
                // If Unit matches none of the three wait-step resources, this stays
                // DateTime.MinValue and the createdon filter excludes no email.
                DateTime after = DateTime.MinValue;


                if (temp_openedInTheLast > 0)
                {
                    // The lower bound is the current UTC time minus the count in the chosen unit;
                    // for example OpenedInTheLast 3 with the hour unit gives now minus 3 hours,
                    // and only emails created after that can match.
                    if (temp_unit.Equals(Resources.Resources.wait_step_minute, StringComparison.InvariantCultureIgnoreCase))
                    {
                        after = DateTime.UtcNow.AddMinutes(temp_openedInTheLast * -1);
                    }
                    else if (temp_unit.Equals(Resources.Resources.wait_step_hour, StringComparison.InvariantCultureIgnoreCase))
                    {
                        after = DateTime.UtcNow.AddHours(temp_openedInTheLast * -1);
                    }
                    else if (temp_unit.Equals(Resources.Resources.wait_step_day, StringComparison.InvariantCultureIgnoreCase))
                    {
                        after = DateTime.UtcNow.AddDays(temp_openedInTheLast * -1);
                    }
                }

                // Only the like operator changes the value: the wildcard resource is put on both
                // sides of the subject text before it goes into the query, while other operators
                // use the text as entered.
                if (temp_operator.Equals(Resources.Resources.condition_like_operator, StringComparison.InvariantCultureIgnoreCase))
                {
                    temp_subject = Resources.Resources.condition_like_wildcard + temp_subject + Resources.Resources.condition_like_wildcard;
                }

                // The operator and subject are XML-escaped because they are placed inside
                // attribute values, and the operator string becomes the FetchXML operator itself,
                // so it must be a name FetchXML accepts. The date is written in a UTC ISO form.
                var fetchBody = $@"<fetch mapping='logical'>
                  <entity name='email'>
                    <attribute name='subject' />
                    <filter type='and'>
                      <condition attribute='createdon' operator='gt' value='{after.ToString("yyyy-MM-ddTHH:mm:ssZ")}' />
                      <condition attribute='regardingobjectid' operator='eq' value='{regardingEntity.Id}' />
                      <condition attribute='subject' operator='{System.Security.SecurityElement.Escape(temp_operator)}' value='{System.Security.SecurityElement.Escape(temp_subject)}' />
                      <condition attribute='poma_emailopencount' operator='gt' value='0' />
                    </filter>
                  </entity>
                </fetch>";
                var foundEmails = service.RetrieveMultiple(new FetchExpression(fetchBody));
                // One matching email is enough for true.
                if (foundEmails.Entities.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                var userMessage = "";
                // An exception with this specific HResult gets an extra resource message for the
                // user; any other failure keeps the extra message empty, and both include the
                // original exception in the formatted text.
                if (ex.HResult == unchecked((int) 0x80131501))
                {
                    userMessage = Resources.Resources.condition_missing_attribute_emailopencount;
                }
                throw new InvalidOperationException(string.Format(Resources.Resources.condition_unable_to_evaluate_email_open,userMessage,ex));
            }
        }
    }
}
