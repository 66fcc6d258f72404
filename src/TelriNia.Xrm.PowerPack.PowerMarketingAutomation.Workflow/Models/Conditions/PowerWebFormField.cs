/*
 * Decides whether a web form submission recorded against the activity in the regarding reference
 * has a field whose name and value meet the configured settings. Evaluate reads the four
 * data-member settings, rejects blank ones, and wraps a "like" value in wildcards. It then runs
 * one FetchXML query, which joins submissions to their fields, and returns true if any row is
 * found. Any exception inside Evaluate is rethrown as an InvalidOperationException that embeds the
 * original exception's text.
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
    /// Serialization uses only the members marked DataMember.
    /// </summary>
    [DataContract]
    public class PowerWebFormField : BaseCondition
    {
        private string _webFormName;
        private string _webformFieldName;
        private string _operator;
        private string _fieldValue;

        public PowerWebFormField() { }

        [DataMember]
        public string WebFormName
        {
            get { return _webFormName; }
            set { _webFormName = value; }
        }

        [DataMember]
        public string WebFormFieldName
        {
            get { return _webformFieldName; }
            set { _webformFieldName = value; }
        }

        [DataMember]
        public string Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        [DataMember]
        public string FieldValue
        {
            get { return _fieldValue; }
            set { _fieldValue = value; }
        }

        /// <summary>
        /// The result comes from a single RetrieveMultiple call. Every failure path ends in the
        /// catch block.
        /// </summary>
        public override bool Evaluate(IOrganizationService service, EntityReference regardingEntity)
        {
            try
            {
                // The reference is validated before any of the settings.
                Common.ThrowIfEntityReferenceIsNull(regardingEntity, null, null);

                var webFormName = WebFormName;
                var webFormFieldName = WebFormFieldName;
                var operatorValue = Operator;
                var fieldValue = FieldValue;

                // Reads the property rather than its local copy; both hold the same value at this
                // point.
                if (string.IsNullOrWhiteSpace(WebFormName))
                    throw new ArgumentNullException(nameof(webFormName), Resources.thisLocalizedStringParameterIsRequired);

                // Each blank setting raises ArgumentNullException. The catch block below rewraps
                // it as InvalidOperationException.
                if (string.IsNullOrWhiteSpace(webFormFieldName))
                    throw new ArgumentNullException(nameof(webFormFieldName), Resources.thisLocalizedStringParameterIsRequired);

                if (string.IsNullOrWhiteSpace(operatorValue))
                    throw new ArgumentNullException(nameof(operatorValue), Resources.thisLocalizedStringParameterIsRequired);

                if (string.IsNullOrWhiteSpace(fieldValue))
                    throw new ArgumentNullException(nameof(fieldValue), Resources.thisLocalizedStringParameterIsRequired);

                // The operator match ignores case. For example, the value "abc" becomes "%abc%"
                // and so matches any field value that contains "abc".
                if (operatorValue.Equals(@"like", StringComparison.InvariantCultureIgnoreCase))
                {
                    fieldValue = "%" + fieldValue + "%";
                }

                // {0} is compared with the submission's msdyncrm_activity. The field link joins
                // each field's msdyncrm_websubmissionid to the submission's activityid, and {3},
                // {1} and {4} filter the field's name and value. Escape keeps quotes and angle
                // brackets from ending an attribute.
                var fetch = string.Format(@"
            <fetch top='1' >
                <entity name='msdyncrm_websubmission'  >
                <attribute name='msdyncrm_name' />
                <attribute name='statuscode' />
                <attribute name='ownerid' />
                <filter>
                    <condition attribute='msdyncrm_activity' operator='eq' value='{0}' />
                </filter>
                <link-entity name='msdyncrm_websubmissionfield' from='msdyncrm_websubmissionid' to='activityid' >
                    <attribute name='msdyncrm_name' />
                    <attribute name='msdyncrm_fieldvalue' />
                    <attribute name='msdyncrm_fieldname' />
                    <filter>
                    <condition attribute='msdyncrm_fieldname' operator='eq' value='{3}' />
                    <condition attribute='msdyncrm_fieldvalue' operator='{1}' value='{4}' />
                    </filter>
                </link-entity>
                </entity>
            </fetch>", regardingEntity.Id, SecurityElement.Escape(operatorValue), SecurityElement.Escape(webFormName), SecurityElement.Escape(webFormFieldName), SecurityElement.Escape(fieldValue));

                var results = service.RetrieveMultiple(new FetchExpression(fetch));
                // Any returned row means a matching submitted field exists. An empty result gives
                // false.
                if (results.Entities.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Remains empty unless the HResult check below matches.
                string piiSafeExMessage = "";
                // The environment hint is added only when the HResult equals exactly this value.
                if (ex.HResult == -2146233087)
                {
                    piiSafeExMessage = "Check to ensure the environment that this workflow is registered on includes  Power Marketing Automation. ";
                }
                // The original exception is formatted with its ToString text, so its details
                // travel in the message string rather than as InnerException.
                throw new InvalidOperationException(String.Format(@"An error has occurred while evaluating condition Power Web Form Field. {0}. Please contact support@vendor.example for additional support. Exception: {1}", piiSafeExMessage, ex));
            }
        }
    }
}
