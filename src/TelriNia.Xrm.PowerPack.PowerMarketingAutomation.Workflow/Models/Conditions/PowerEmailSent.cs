/*
 * Decides whether an email activity regarding a given record was created within a recent time
 * window and has a subject that matches a configured operator and text. Evaluate reads the four
 * data-contract settings and rejects blank or non-positive ones. It turns SentInTheLast and Unit
 * into a cutoff time, runs a one-row FetchXML query and returns true when any row comes back.
 * Query failures are rewrapped as InvalidOperationException, but validation failures propagate
 * unwrapped.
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
    public class PowerEmailSent : BaseCondition
    {
        #region Properties

        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// Inserted XML-escaped as the FetchXML operator on subject; only "like", compared
        /// case-insensitively, also changes the value.
        /// </summary>
        [DataMember]
        public string Operator { get; set; }

        /// <summary>
        /// Must be positive; together with Unit it sets how far back from the current local time
        /// the search reaches.
        /// </summary>
        [DataMember]
        public int SentInTheLast { get; set; }

        [DataMember]
        public string Unit { get; set; }

        #endregion Properties

        #region Public Methods

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            // Settings are copied to locals so the like wrapping below changes only emailSubject
            // and never the Subject property.
            var emailSubject = Subject;
            var subOperator = Operator;
            var sendTime = SentInTheLast;
            var unit = Unit;

            // The parameter names reported here are the local names, not the property names.
            if (String.IsNullOrWhiteSpace(emailSubject))
                throw new ArgumentNullException(nameof(emailSubject));

            if (String.IsNullOrWhiteSpace(subOperator))
                throw new ArgumentNullException(nameof(subOperator));

            if (sendTime <= 0)
                throw new ArgumentException($"Valid SentInTheLast value is required in {nameof(PowerEmailSent)} Condition. ");

            if (String.IsNullOrWhiteSpace(unit))
                throw new ArgumentNullException(nameof(unit));


            try
            {
                // A Unit other than minutes, hours or days leaves this at DateTime.MinValue, so
                // the createdon condition reaches back to the earliest representable date.
                var sinceDate = DateTime.MinValue;

                if (sendTime > 0)
                {
                    if (unit.Equals("minutes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Example: SentInTheLast 3 with Unit "Hours" gives a cutoff three hours
                        // before now, which ToString("s") below renders with no time-zone offset.
                        sinceDate = DateTime.Now.AddMinutes(sendTime * -1);
                    }
                    else if (unit.Equals("hours", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddHours(sendTime * -1);
                    }
                    else if (unit.Equals("days", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sinceDate = DateTime.Now.AddDays(sendTime * -1);
                    }
                }

                if (subOperator.Equals("like", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Example: Welcome becomes %Welcome%, which matches any subject containing
                    // that text.
                    emailSubject = "%" + emailSubject + "%";
                }

                // count='1' caps the result at one row because only existence matters;
                // SecurityElement.Escape keeps quotes and angle brackets in the operator or
                // subject from breaking the single-quoted attributes.
                var queryString = $@"<fetch version='1.0' count='1' no-lock='true'>
									  <entity name='email'>
										<attribute name='activityid' />
										<attribute name='from' />
										<attribute name='to' />
										<attribute name='subject' />
										<attribute name='regardingobjectid' />
										<attribute name='createdon' />
										<order attribute='subject' descending='false' />
										<filter type='and'>
										  <condition attribute='createdon' operator='gt' value='{sinceDate.ToString("s")}'/>
										  <condition attribute='regardingobjectid' operator='eq' value='{regardingEntity.Id}' />
										  <condition attribute='subject' operator='{SecurityElement.Escape(subOperator)}' value='{SecurityElement.Escape(emailSubject)}' />
										</filter>
									  </entity>
									</fetch>";

                var emails = service.RetrieveMultiple(new FetchExpression(queryString));

                if (emails.Entities.Count > 0)
                {
                    return true;
                }

                return false;
            }
            catch(Exception ex)
            {
                string errMsg = "";
                // Only this HResult adds a hint about a missing workflow input; otherwise the
                // message begins with ", Message: ".
                if (ex.HResult == -2146233087)
                { 
                    errMsg = "The Execute Workfow step is most likely missing a required input parameter.";
                }

                // Formatting ex calls its ToString, so the message carries the original exception
                // type and stack trace.
                throw new InvalidOperationException(string.Format("{0}, Message: {1}",errMsg,ex));
            }
        }

        #endregion Public Methods
    }
}
