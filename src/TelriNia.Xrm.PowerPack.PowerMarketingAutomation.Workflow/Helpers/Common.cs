/*
 * Shared static helpers: JSON round-tripping with DataContractJsonSerializer, one-line exception
 * messages, a null guard for entity references and a license check. isLicenseVerified drives the
 * private helpers in order. CheckConfigExistsInCRM asks the metadata service whether the
 * configuration entity exists, and RetrieveConfigurationEntityValue then queries it by name. The
 * first matching record leads to a LicenseKeyStatus check.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers
{
    public static class Common
    {
        public static T DeserializeJson<T>(string json)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(T));
                return (T)ds.ReadObject(ms);
            }
        }

        public static string SerializeJson<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer ds = new DataContractJsonSerializer(typeof(T));
                ds.WriteObject(stream, obj);
                // WriteObject leaves the position at the end of the written bytes, so without this
                // rewind ReadToEnd would return an empty string.
                stream.Position = 0;
                StreamReader sr = new StreamReader(stream);
                return sr.ReadToEnd();
            }
        }

        public static string GetExceptionMessage(Exception ex)
        {
            var retVal = "";

            // Service faults report timestamp, error code and message. A timeout appends the inner
            // message directly after the outer one with no separator, so outer A and inner B end
            // in AB. Any other exception gives just its Message.
            if (ex is FaultException<OrganizationServiceFault>)
            {
                var fex = ex as FaultException<OrganizationServiceFault>;
                retVal = String.Format("Fault Exception: Timestamp: {0} Error Code: {1} Error Message: {2} ", fex.Detail.Timestamp, fex.Detail.ErrorCode, fex.Detail.Message);
            }
            else if (ex is System.TimeoutException)
            {
                var tex = ex as System.TimeoutException;
                retVal = String.Format("Timeout Excepition: {0}", tex.Message + (tex.InnerException == null ? "" : tex.InnerException.Message));
            }
            else
            {
                retVal = ex.Message;
            }

            return retVal;
        }

        /// <summary>
        /// Extension guard that does nothing for a non-null reference. For null, both arguments
        /// absent gives parameter name "entityReference" with a null message, and a name alone
        /// gives ArgumentNullException(name). A message alone or both go to the last throw, so a
        /// message without a name leaves the parameter name null.
        /// </summary>
        public static void ThrowIfEntityReferenceIsNull(this EntityReference entityReference, string name = null, string message = null)
        {
            if (entityReference == null)
            {
                if (name == null && message == null)
                {
                    throw new ArgumentNullException("entityReference", message);
                }

                if (message == null)
                {
                    throw new ArgumentNullException(name);
                }

                throw new ArgumentNullException(name, message);
            }
        }

        /// <summary>
        /// Never throws: verified starts true and is cleared only in the catch. Every failure,
        /// including the explicit not-verified exception below, returns Verified false with the
        /// exception text appended to the message prefix.
        /// </summary>
        public static LicenseValidation isLicenseVerified(IWorkflowContext workflowContext, IOrganizationService service)
        {
            bool verified = true; string message = "License Validation Messages: ";

            try
            {
                var isVerified = false;
                var configEntityData = new ConfigEntityInfo();

                configEntityData.EntityName = "yas_configuration";
                configEntityData.NameField = "yas_name";
                configEntityData.ValueField = "yas_value";
                configEntityData.NameFieldValue = "CurrentRegistrationConfirmation";

                var entity = RetrieveConfigurationEntityValue(configEntityData, service);

                // An empty collection, which the retrieve helper also returns when the
                // configuration entity is missing, leaves isVerified false. Only the first record
                // is checked, and it must hold the value column.
                if (entity.Entities.Count > 0)
                {
                    if (entity[0].Contains(configEntityData.ValueField.ToString()))
                    {
                        var currentLicenseStatus = new LicenseKeyStatus(configEntityData, "CurrentRegistrationConfirmation", workflowContext.OrganizationId, workflowContext.OrganizationName, service);
                        if (currentLicenseStatus.CurrentRegistrationConfirmed)
                            isVerified = true;
                    }
                }

                if (!isVerified)
                    throw new Exception("The License Validation Key has not been verified yet.");
            }
            catch (Exception ex)
            {
                verified = false;
                message += ex.Message;
            }

            return new LicenseValidation()
            {
                Verified = verified,
                Message = message
            };
        }

        /// <summary>
        /// Fetches all columns of records whose name column equals NameFieldValue. When the
        /// metadata check fails it skips the query and returns an empty collection.
        /// </summary>
        private static EntityCollection RetrieveConfigurationEntityValue(ConfigEntityInfo configEntityInfoEntity, IOrganizationService organizationService)
        {
            var getEntityValue = new EntityCollection();

            if (CheckConfigExistsInCRM(configEntityInfoEntity, organizationService))
            {
                var conditionExpression = new ConditionExpression();
                conditionExpression.AttributeName = configEntityInfoEntity.NameField;
                conditionExpression.Operator = ConditionOperator.Equal;
                conditionExpression.Values.Add(configEntityInfoEntity.NameFieldValue);

                FilterExpression filter = new FilterExpression();
                filter.Conditions.Add(conditionExpression);

                QueryExpression query = new QueryExpression(configEntityInfoEntity.EntityName)
                {
                    ColumnSet = new ColumnSet() { AllColumns = true }
                };
                query.Criteria.AddFilter(filter);

                getEntityValue = organizationService.RetrieveMultiple(query);
            }

            return getEntityValue;
        }

        private static bool CheckConfigExistsInCRM(ConfigEntityInfo configEntityInfoEntity, IOrganizationService organizationService)
        {
            // Any exception from the metadata request counts as the entity being absent.
            try
            {
                var objRequest = new RetrieveEntityRequest()
                {
                    EntityFilters = EntityFilters.Entity,
                    LogicalName = configEntityInfoEntity.EntityName
                };

                var response = (RetrieveEntityResponse)organizationService.Execute(objRequest);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
