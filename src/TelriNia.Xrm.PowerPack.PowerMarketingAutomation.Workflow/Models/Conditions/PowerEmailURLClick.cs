/*
 * Decides whether a link-click record for a given contact, created within a recent time window,
 * has a source URL matching a configured operator and text. Evaluate validates the four
 * data-contract settings, derives a cutoff from ClickedInTheLast and Unit, and queries
 * powerma_emaillinkclick for at most one match. It returns true when a row exists. Errors raised
 * inside the query block are rewrapped as InvalidOperationException.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    [DataContract]
    public class PowerEmailURLClick : BaseCondition
    {
        #region Properties

        [DataMember]
        public string SourceUrl { get; set; }

        /// <summary>
        /// Must be positive; read together with Unit (minutes, hours or days, any letter case).
        /// </summary>
        [DataMember]
        public int ClickedInTheLast { get; set; }

        /// <summary>
        /// Passed XML-escaped as the FetchXML operator on powerma_sourceurl; "like" also wraps the
        /// URL in wildcards.
        /// </summary>
        [DataMember]
        public string Operator { get; set; }

        [DataMember]
        public string Unit { get; set; }

        #endregion Properties

        #region Public Methods

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            // Working on locals means the wildcard wrapping never alters SourceUrl itself.
            var srcUrl = SourceUrl;
            var subOperator = Operator;
            var clickTime = ClickedInTheLast;
            var unit = Unit;

            if (String.IsNullOrWhiteSpace(srcUrl))
                throw new ArgumentNullException(nameof(srcUrl));

            if (String.IsNullOrWhiteSpace(subOperator))
                throw new ArgumentNullException(nameof(subOperator));

            // Zero and negative counts are rejected here, before the try block, so this exception
            // is not rewrapped.
            if (clickTime <= 0)
                throw new ArgumentException($"Valid ClickedInTheLast value is required in {nameof(PowerEmailURLClick)} Condition. ");

            if (String.IsNullOrWhiteSpace(unit))
                throw new ArgumentNullException(nameof(unit));


            try
            {
                // An unrecognized Unit keeps DateTime.MinValue, which removes any practical time
                // limit from the query.
                var sinceDate = DateTime.MinValue;

                if (clickTime > 0)
                {
                    if (unit.Equals("minutes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddMinutes(clickTime * -1);
                    }
                    else if (unit.Equals("hours", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Example: ClickedInTheLast 2 with Unit "hours" searches clicks created
                        // after two hours before the current local time.
                        sinceDate = DateTime.Now.AddHours(clickTime * -1);
                    }
                    else if (unit.Equals("days", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddDays(clickTime * -1);
                    }
                }

                if (subOperator.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Example: a URL of pricing becomes %pricing% and matches any source URL
                    // containing it.
                    srcUrl = "%" + srcUrl + "%";
                }

                // The regarding id is matched against powerma_regardingcontactid; the escaped
                // operator and URL sit inside single-quoted attributes, and count='1' stops after
                // one row.
                var queryString = $@"<fetch version='1.0' count='1' no-lock='true'>
									  <entity name='powerma_emaillinkclick'>
										<attribute name='powerma_emaillinkclickid'/>
										<attribute name='powerma_emailaddress' />
										<attribute name='powerma_regardingemailid' />
										<attribute name='createdon' />
										<order attribute='createdon' descending='true' />
										<filter type='and'>
										  <condition attribute='createdon' operator='gt' value='{sinceDate.ToString("s")}' />
										  <condition attribute='powerma_sourceurl' operator='{SecurityElement.Escape(subOperator)}' value='{SecurityElement.Escape(srcUrl)}' />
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
                // This specific HResult prefixes a hint about a missing workflow input; any other
                // exception gets an empty prefix.
                if (ex.HResult == -2146233087)
                {
                    errMsg = "The Execute Workfow step is most likely missing a required input parameter.";
                }

                // The wrapped message embeds ex.ToString(), including its stack trace.
                throw new InvalidOperationException(string.Format("{0}, Message: {1}", errMsg, ex));
            }
        }

        #endregion Public Methods
    }
}
