/*
 * Decides whether a MailChimp click record for a given contact, created within a recent time
 * window, has a URL matching a configured operator and text. Evaluate checks its four
 * data-contract settings, builds a cutoff from ClickedInTheLast and Unit, and asks
 * powerma_mailchimpclick for at most one match. It returns true if a row exists. Failures inside
 * the query block are rethrown as InvalidOperationException carrying the original exception text.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
    using System;
    using System.Runtime.Serialization;
    using System.Security;


    [DataContract]
    public class PowerMailChimpURLClick : BaseCondition
    {
        #region Properties

        /// <summary>
        /// Matched against powerma_url using Operator.
        /// </summary>
        [DataMember]
        public string SourceUrl { get; set; }

        /// <summary>
        /// Used XML-escaped as the FetchXML operator; "like", in any case, also wraps SourceUrl in
        /// % wildcards.
        /// </summary>
        [DataMember]
        public string Operator { get; set; }

        /// <summary>
        /// Must be positive; its unit comes from Unit.
        /// </summary>
        [DataMember]
        public int ClickedInTheLast { get; set; }

        [DataMember]
        public string Unit { get; set; }

        #endregion Properties

        #region Public Methods

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            // The URL is held in a local so the wildcard wrapping leaves SourceUrl unchanged.
            var srcUrl = SourceUrl;
            var subOperator = Operator;
            var currentlyTime = ClickedInTheLast;
            var unit = Unit;

            if (String.IsNullOrWhiteSpace(srcUrl))
                throw new ArgumentNullException(nameof(srcUrl));

            if (String.IsNullOrWhiteSpace(subOperator))
                throw new ArgumentNullException(nameof(subOperator));

            // Rejected values raise ArgumentException before the try block and are not rewrapped.
            if (currentlyTime <= 0)
                throw new ArgumentException($"Valid ClickedInTheLast value is required in {nameof(PowerMailChimpURLClick)} Condition. ");

            if (String.IsNullOrWhiteSpace(unit))
                throw new ArgumentNullException(nameof(unit));


            try
            {
                // Without a recognized Unit this stays DateTime.MinValue, so the createdon filter
                // then admits every click.
                var sinceDate = DateTime.MinValue;

                if (currentlyTime > 0)
                {
                    if (unit.Equals("minutes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Example: ClickedInTheLast 30 with Unit "minutes" searches clicks created
                        // after thirty minutes before the current local time.
                        sinceDate = DateTime.Now.AddMinutes(currentlyTime * -1);
                    }
                    else if (unit.Equals("hours", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddHours(currentlyTime * -1);
                    }
                    else if (unit.Equals("days", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddDays(currentlyTime * -1);
                    }
                }

                if (subOperator.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Example: offer becomes %offer% and matches any URL containing that text.
                    srcUrl = "%" + srcUrl + "%";
                }

                // count='1' returns at most one row since only existence is tested; the contact id
                // filters powerma_regardingcontactid, and the operator and URL are escaped for the
                // single-quoted attributes.
                var queryString = $@"<fetch version='1.0' count='1' no-lock='true'>
									  <entity name='powerma_mailchimpclick'>
										<attribute name='powerma_mailchimpclickid'/>
										<attribute name='powerma_url' />
										<attribute name='powerma_regardingcampaign' />
										<attribute name='createdon' />
										<order attribute='createdon' descending='true' />
										<filter type='and'>
										  <condition attribute='createdon' operator='gt' value='{sinceDate.ToString("s")}' />
										  <condition attribute='powerma_url' operator='{SecurityElement.Escape(subOperator)}' value='{SecurityElement.Escape(srcUrl)}' />
										  <condition attribute='powerma_regardingcontactid' operator='eq' value='{regardingEntity.Id}' />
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
                // This HResult adds a hint that a workflow input is missing; any other error gets
                // an empty hint.
                if (ex.HResult == -2146233087)
                {
                    errMsg = "The Execute Workfow step is most likely missing a required input parameter.";
                }

                // The message includes ex.ToString(), so the original type and stack trace survive
                // the rewrap.
                throw new InvalidOperationException(string.Format("{0}, Message: {1}", errMsg, ex));
            }
        }

        #endregion Public Methods
    }
}
