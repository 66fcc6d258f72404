/*
 * Decides whether the activity named by the regarding reference has a survey response with an
 * answer matching a configured question, operator and value. The four settings are serializable
 * data members that are filled in before Evaluate runs. Evaluate checks the reference and each
 * setting, turns a "like" operator into a contains pattern, builds a FetchXML query and returns
 * true when at least one row comes back. Any exception raised inside it is rethrown as an
 * InvalidOperationException carrying the original exception's text.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using System;
using System.Runtime.Serialization;
using System.Security;


using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    /// <summary>
    /// Only members marked DataMember take part when the condition is serialized with the data
    /// contract serializer.
    /// </summary>
    [DataContract]
    public class PowerSurveyQuestion : BaseCondition
    {
        private string _surveyName;
        private string _surveyQuestion;
        private string _operator;
        private string _surveyValue;

        public PowerSurveyQuestion() { }

        [DataMember]
        public string SurveyName
        {
            get { return _surveyName; }
            set { _surveyName = value; }
        }

        [DataMember]
        public string SurveyQuestion
        {
            get { return _surveyQuestion; }
            set { _surveyQuestion = value; }
        }

        [DataMember]
        public string Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        [DataMember]
        public string SurveyValue
        {
            get { return _surveyValue; }
            set { _surveyValue = value; }
        }

        /// <summary>
        /// Gets its result from a single RetrieveMultiple call. Validation errors and query errors
        /// alike leave through the catch block below.
        /// </summary>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            try
            {
                // The regarding reference is checked before any setting, so its failure is
                // reported first.
                Common.ThrowIfEntityReferenceIsNull(regardingEntity, null, null);

                var surveyName = SurveyName;
                var surveyQuestion = SurveyQuestion;
                var operatorValue = Operator;
                var surveyValue = SurveyValue;

                // Null, empty and whitespace-only settings each raise ArgumentNullException named
                // after the local copy. The catch block below wraps it, so callers see
                // InvalidOperationException instead.
                if (string.IsNullOrWhiteSpace(surveyName))
                    throw new ArgumentNullException(nameof(surveyName), Resources.thisLocalizedStringParameterIsRequired);

                if (string.IsNullOrWhiteSpace(surveyQuestion))
                    throw new ArgumentNullException(nameof(surveyQuestion), Resources.thisLocalizedStringParameterIsRequired);

                if (string.IsNullOrWhiteSpace(operatorValue))
                    throw new ArgumentNullException(nameof(operatorValue), Resources.thisLocalizedStringParameterIsRequired);

                if (string.IsNullOrWhiteSpace(surveyValue))
                    throw new ArgumentNullException(nameof(surveyValue), Resources.thisLocalizedStringParameterIsRequired);

                if (operatorValue.Equals(@"like", StringComparison.InvariantCultureIgnoreCase))
                {
                    surveyValue = "%" + surveyValue + "%";
                }

                // {0} filters responses through the response-to-activity link, {3} selects the
                // question by name, and {1} with {4} test the answer value. SecurityElement.Escape
                // turns <, >, &, quotes and apostrophes into XML entities, so the text stays
                // inside the single-quoted attributes. top='1' is enough because only existence
                // matters.
                var fetch = string.Format(@"
            <fetch top='1' >
                <entity name='msdyncrm_surveyresponse' >
                    <attribute name='msdyncrm_surveyresponseid' />
                        <link-entity name='msdyncrm_surveyresponse_msdyncrm_activit' from='msdyncrm_surveyresponseid' to='msdyncrm_surveyresponseid' >
                            <link-entity name='activitypointer' from='activityid' to='activityid' >
                                <filter>
                                    <condition attribute='activityid' operator='eq' value='{0}' />
                                </filter>
                            </link-entity>
                        </link-entity>
                    <link-entity name='msdyncrm_surveyquestionresponse' from='msdyncrm_surveyresponse' to='msdyncrm_surveyresponseid' >
                        <filter>
                            <condition attribute='msdyncrm_questionname' operator='eq' value='{3}' />
                            <condition attribute='msdyncrm_value' operator='{1}' value='{4}' />
                        </filter>
                    </link-entity>
                </entity>
            </fetch>", regardingEntity.Id, SecurityElement.Escape(operatorValue), SecurityElement.Escape(surveyName), SecurityElement.Escape(surveyQuestion), SecurityElement.Escape(surveyValue));

                var results = service.RetrieveMultiple(new FetchExpression(fetch));
                // One row proves that a matching answer exists for this activity. Zero rows means
                // false.
                if (results.Entities.Count > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Stays empty, adding nothing to the message, unless the HResult check below
                // matches.
                string piiSafeExMessage = "";
                // An environment hint is added only for an exception whose HResult equals this
                // exact value.
                if (ex.HResult == -2146233087)
                {
                    piiSafeExMessage = "Check to ensure the environment that this workflow is registered on includes Power LaP. ";
                }
                // The original exception is formatted through its ToString text, so its type,
                // message and stack trace appear in the new message. It is not attached as
                // InnerException.
                throw new InvalidOperationException(String.Format(@"An error has occurred while evaluating condition PowerSurveyQuestion. {0} You may contact support@vendor.example for additional support. Exception: {1}", piiSafeExMessage, ex));
            }
        }
    }
}
