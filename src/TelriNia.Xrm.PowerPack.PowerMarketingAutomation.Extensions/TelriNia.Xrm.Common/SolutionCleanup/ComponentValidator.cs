/*
 * Decides whether a dependent component still exists by reading one settings record whose name
 * field equals a configured message. The record's value field holds JSON, which is deserialized
 * into ComponentValidationResponse. Its AnyExist flag is the answer. RaiseError turns a positive
 * answer into an InvalidPluginExecutionException carrying a fixed uninstall message.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidator
    {
        private string _powerPackName;
        private string _entityName;
        private string _nameField;
        private string _valueField;
        private string _cleanupExtensionMessage;

        public ComponentValidator(string powerPackName, string entityName, string nameField, string valueField, string cleanupExtensionMessage)
        {
            _powerPackName = powerPackName;
            _entityName = entityName;
            _nameField = nameField;
            _valueField = valueField;
            _cleanupExtensionMessage = cleanupExtensionMessage;
        }

        /// <summary>
        /// Returns false when no record matches. Otherwise only the first match is read, and the
        /// result comes from its JSON, for example {"AnyExist":true}.
        /// </summary>
        public bool AnyExist(IOrganizationService service)
        {


            var qe = new QueryExpression(_entityName);
            qe.ColumnSet.AddColumns(_nameField, _valueField);
            qe.Criteria.AddCondition(_nameField, ConditionOperator.Equal, _cleanupExtensionMessage);
            // NoLock lets the query read without taking shared locks.
            qe.NoLock = true;

            var ec = service.RetrieveMultiple(qe);

            var cleanupExtensionEntity = ec.Entities.FirstOrDefault();
            if (cleanupExtensionEntity == null)
                return false;
            var cleanupExtensionValue = cleanupExtensionEntity.GetAttributeValue<string>(_valueField);

            var response = DeserializeJson<ComponentValidationResponse>(cleanupExtensionValue);


            return response.AnyExist;
        }

        public string GetErrorMessage(string powerPackName)
        {
            return powerPackName + " cannot be uninstalled since the solution is being used. Please uninstall the component that is dependent on " + powerPackName + " first.";
        }

        /// <summary>
        /// Dataverse reports an InvalidPluginExecutionException to the caller as a business error,
        /// which cancels the operation that triggered the plugin.
        /// </summary>
        public void RaiseError(string powerPackName)
        {
            throw new InvalidPluginExecutionException(GetErrorMessage(powerPackName));
        }

        private T DeserializeJson<T>(string json)
        {
            // The string is encoded as UTF-16 bytes, an encoding the JSON reader of
            // DataContractJsonSerializer can detect on input.
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var s = new DataContractJsonSerializer(typeof(T));
                return (T)s.ReadObject(ms);
            }
        }
    }

    /// <summary>
    /// Without data contract attributes, the serializer maps JSON keys to these public properties
    /// by exact name.
    /// </summary>
    public class ComponentValidationResponse
    {
        public bool AnyExist { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
