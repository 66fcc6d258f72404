/*
 * Decides whether a MailChimp message record for a given contact, created within a recent time
 * window, has an email name matching a configured operator and subject text. Evaluate validates
 * its four data-contract settings, converts OpenedInTheLast and Unit into a cutoff, and queries
 * powerma_mailchimpmessageclick for one matching row. The result is true when such a row exists.
 * Exceptions from the query block come back wrapped as InvalidOperationException.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using System;
using System.Runtime.Serialization;
using System.Security;


namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    [DataContract]
    public class PowerMailChimpOpen : BaseCondition
    {
        #region Properties

        /// <summary>
        /// Compared against powerma_regardingemailname, not against an email subject field.
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Operator { get; set; }

        /// <summary>
        /// Must be positive; Unit decides whether it counts minutes, hours or days.
        /// </summary>
        [DataMember]
        public int OpenedInTheLast { get; set; }

        [DataMember]
        public string Unit { get; set; }

        #endregion Properties

        #region Public Methods

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            // Copied to a local so the like wrapping does not touch the Subject property.
            var kitSubject = Subject;
            var subOperator = Operator;
            var openedTime = OpenedInTheLast;
            var unit = Unit;

            if (String.IsNullOrWhiteSpace(kitSubject))
                throw new ArgumentNullException(nameof(kitSubject));

            if (String.IsNullOrWhiteSpace(subOperator))
                throw new ArgumentNullException(nameof(subOperator));

            // Validation happens outside the try block, so these exceptions reach the caller
            // unwrapped.
            if (openedTime <= 0)
                throw new ArgumentException($"Valid OpenedInTheLast value is required in {nameof(PowerMailChimpOpen)} Condition. ");

            if (String.IsNullOrWhiteSpace(unit))
                throw new ArgumentNullException(nameof(unit));


            try
            {
                // Stays at DateTime.MinValue when Unit is not minutes, hours or days, so every
                // record passes the createdon test.
                var sinceDate = DateTime.MinValue;

                if (openedTime > 0)
                {
                    if (unit.Equals("minutes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddMinutes(openedTime * -1);
                    }
                    else if (unit.Equals("hours", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddHours(openedTime * -1);
                    }
                    else if (unit.Equals("days", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Example: OpenedInTheLast 7 with Unit "DAYS" gives a cutoff seven days
                        // before the current local time.
                        sinceDate = DateTime.Now.AddDays(openedTime * -1);
                    }
                }

                if (subOperator.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Example: Newsletter becomes %Newsletter%, matching any email name that
                    // contains it.
                    kitSubject = "%" + kitSubject + "%";
                }

                // The query has no ordering because any single match decides the result; escaping
                // keeps quotes and angle brackets from breaking the attribute values.
                var queryString = $@"<fetch version='1.0' count='1' no-lock='true'>
									  <entity name='powerma_mailchimpmessageclick'>
										<attribute name='powerma_mailchimpmessageclickid' />
										<attribute name='createdon' />
										<filter type='and'>
										  <condition attribute='createdon' operator='gt' value='{sinceDate.ToString("s")}' />
										  <condition attribute='powerma_regardingcontactid' operator='eq' value='{regardingEntity.Id}' />
										  <condition attribute='powerma_regardingemailname' operator='{SecurityElement.Escape(subOperator)}' value='{SecurityElement.Escape(kitSubject)}' />
										</filter>
									  </entity>
									</fetch>";

                var results = service.RetrieveMultiple(new FetchExpression(queryString));

                if (results.Entities.Count > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                string errMsg = "";
                // Only this HResult adds the missing-input hint; with an empty hint the message
                // starts with ", Message: ".
                if (ex.HResult == -2146233087)
                {
                    errMsg = "The Execute Workfow step is most likely missing a required input parameter.";
                }

                // Every exception raised in the try block, including service faults, is rewrapped
                // here with ex.ToString() in the message.
                throw new InvalidOperationException(string.Format("{0}, Message: {1}", errMsg, ex));
            }
        }

        #endregion Public Methods
    }
}
