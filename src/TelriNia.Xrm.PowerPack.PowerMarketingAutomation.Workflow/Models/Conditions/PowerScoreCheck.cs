/*
 * Checks whether a score record for a contact or lead meets a threshold under a configured
 * comparison operator. Evaluate validates Operator and Score and picks the score entity from the
 * regarding record's logical name. It then runs a one-row FetchXML query filtered by record type,
 * record id and score, and returns true when any row matches. Query failures are rewrapped as
 * InvalidOperationException.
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
    public class PowerScoreCheck : BaseCondition
    {
        #region Properties

        /// <summary>
        /// Used XML-escaped as the FetchXML comparison operator on the score attribute.
        /// </summary>
        [DataMember]
        public string Operator { get; set; }

        /// <summary>
        /// Zero is accepted; only negative values are rejected.
        /// </summary>
        [DataMember]
        public int Score { get; set; }

        #endregion Properties

        #region Public Methods

        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            var subOperator = Operator;
            var score = Score;

            if (String.IsNullOrWhiteSpace(subOperator))
                throw new ArgumentNullException(nameof(subOperator));

            if (score < 0)
                throw new ArgumentException($"Valid Score value is required in {nameof(PowerScoreCheck)} Condition. ");

            try
            {
                string entityPrefix = "";

                // A contact maps to mktsolver_contact and a lead maps to mktsolver_lead; any other
                // logical name leaves entityPrefix empty, so the query names an empty entity.
                switch (regardingEntity.LogicalName)
                {
                    case "contact":
                        entityPrefix = "mktsolver_contact";
                        break;

                    case "lead":
                        entityPrefix = "mktsolver_lead";
                        break;
                }

                // Score is an int and is inserted unescaped. Example: Operator "ge" with Score 50
                // returns a row when this record has a score of 50 or more, and count='1' stops at
                // that one row.
                var queryString = $@"<fetch version='1.0' count='1' no-lock='true'>
									  <entity name='{entityPrefix}'>
										<attribute name='score'/>
										<order attribute='score' descending='true' />
										<filter type='and'>
                                            <condition attribute='regardingobjectidtype' operator='eq' value='{regardingEntity.LogicalName}' />
										    <condition attribute='regardingobjectid' operator='eq' value='{regardingEntity.Id}' />
										    <condition attribute='score' operator='{SecurityElement.Escape(subOperator)}' value='{score}' />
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
                // This HResult adds a hint about a missing workflow input; otherwise the message
                // starts with ", Message: ".
                if (ex.HResult == -2146233087)
                {
                    errMsg = "The Execute Workfow step is most likely missing a required input parameter.";
                }

                // Every exception from the try block, including an unknown entity name, is
                // rewrapped with ex.ToString() in its message.
                throw new InvalidOperationException(string.Format("{0}, Message: {1}", errMsg, ex));
            }
        }

        #endregion Public Methods
    }
}
