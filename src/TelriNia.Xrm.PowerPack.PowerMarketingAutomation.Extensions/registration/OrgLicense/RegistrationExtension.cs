/*
 * Runs license registration requests inside a plugin. Execute parses a parameter string and picks
 * an action by name. Some actions call the remote registration service over WCF, and some read
 * license state from a configuration entity. Each cloud call builds a fresh RegisterClient and
 * sends organization, feature and version details. It then closes or aborts the channel and turns
 * a returned error code into a POExtensionException. Keys received from the cloud are written by
 * SaveLicenseKey into the configuration row named "OrgLicenseKey". Execute must run first, because
 * it fills the context, the two services and the parsed parameters that the other methods read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.ServiceModel.Channels;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class RegistrationExtension: POExtension, IGetLicenseKeyFromCloud
    {
        /// <summary>
        /// Static lock shared by every instance, so within one process only one SaveLicenseKey body
        /// runs at a time.
        /// </summary>
        static protected object s_objSaveLicenseKeyLock = new object();

        /// <summary>
        /// Configuration given at construction. Keys read from it include FeatureCode, UriEndpoint,
        /// AppName and the four Config* entity keys; Execute rejects a null dictionary.
        /// </summary>
        protected Dictionary<string, string> ConfigParams
        {
            get;
            set;
        }
        /// <summary>
        /// Request parameters parsed from the Execute string. The code reads "action",
        /// "regformvals" and "overwrite" with the indexer, and "adminemail" only when present.
        /// </summary>
        protected Dictionary<string, string> m_dctParams { get; set; }
        
        protected IPluginExecutionContext m_ctxt = null;
        /// <summary>
        /// Caller-supplied service, used for the version lookups and the organization name.
        /// </summary>
        protected IOrganizationService m_svc = null;
        /// <summary>
        /// Service created with a null user id, i.e. running as the system user; it is used for
        /// license rows and the user count.
        /// </summary>
        protected IOrganizationService m_svcSys = null;

        public RegistrationExtension(Dictionary<string, string> dct)
        {
            ConfigParams = dct;
        }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            if (ConfigParams == null)
            {
                throw new POExtensionException("Missing Config Parameters");
            }
            if (strParams == null)
            {
                throw new POExtensionException("Parameters required");
            }
            m_svc = svc;
            m_ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory svcFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            m_svcSys = svcFactory.CreateOrganizationService(null);

            // The switch reads "action" with the indexer, so a string without that key throws
            // KeyNotFoundException here rather than POExtensionException.
            m_dctParams = ParseInput(strParams);

            // Action names match exactly and case-sensitively; any other value reaches the default
            // branch.
            switch (m_dctParams["action"])
            {
                case "retrieve" :
                    {
                        RetrieveResults resu = CloudCallRetrieve();
                        return new RetrieveResponseWrapper(resu).ToJSONString();
                    }
                case "submit":
                    {
                        SubmitResults resu = CloudCallSubmit();
                        // The key from the submit result is persisted before the status is
                        // returned, so a failed save surfaces as an exception instead of a status.
                        SaveLicenseKey(resu.LicenseKey);
                        return new StatusWrapper(resu.Status).ToJSONString();
                    }
                case "unsubscribe":
                    {
                        Status resu = CloudCallUnsubscribe();
                        return new StatusWrapper(resu).ToJSONString();
                    }
                case "getstatus" : //Get license status (if any) from CRM License entity
                    {
                        // The status object receives the license-row description, the configured
                        // feature code, the provider and this extension.
                        LicenseKeyStatus resu = new LicenseKeyStatus(GetLicenseEntityInfo(), ConfigParams["FeatureCode"], pvdr, this);
                        return resu.ToJSONString();
                    }
                case "getlicensekeyfromcloud":
                    {
                        string resu = CloudCallGetLicenseKey();
                        // The fetched key is stored first and then echoed back in the wrapper.
                        SaveLicenseKey(resu);
                        return new LicenseKeyWrapper(resu).ToJSONString();
                    }
                default:
                    {
                        throw new POExtensionException("InvalidOperation");
                    }
            }
        }

        protected RetrieveResults CloudCallRetrieve()
        {
            RetrieveResults retv = null;
            ErrorCode exc = null;
            RegisterClient svccli = null;
            try
            {
                svccli = CreateRegisterClient(null);
                retv = svccli.Retrieve(GetOrgFeatureInfo(), GetVersionInfo(), out exc);
            }
            finally
            {
                // A faulted WCF channel must be aborted, because Close on it throws; a healthy
                // channel is closed normally so the connection is released.
                if (svccli.State == CommunicationState.Faulted)
                {
                    svccli.Abort();
                }
                else
                {
                    svccli.Close();
                }
            }

            // An error code takes precedence over any result, and a missing result is treated as a
            // failure too.
            if (exc != null)
            {
                throw new POExtensionException("Cloud returned error: " + exc.Code);
            }
            else if (retv == null)
            {
                throw new POExtensionException("Cloud unexpectedly returned null in response");
            }

            return retv;
        }
       
        protected SubmitResults CloudCallSubmit()
        {
            SubmitResults retv = null;
            ErrorCode exc = null;
            // Computed once, so the same organization details go both into the request and into
            // the encrypted user count.
            OrgFeatureInfo ofinfo = GetOrgFeatureInfo();
            RegisterClient svccli = null;
            try
            {
                svccli = CreateRegisterClient(null);
                // "regformvals" and "overwrite" are required; "adminemail" is optional and passed
                // as null when absent.
                retv = svccli.Submit(ofinfo, GetVersionInfo(),
                        RegFormValuesWrapper.GetRegFormValues(m_dctParams["regformvals"]),
                        m_dctParams.ContainsKey("adminemail") ? m_dctParams["adminemail"] : null,
                        m_dctParams["overwrite"],
                        UserCount.GetEncryptedCount(ofinfo, m_svcSys),
                        GetOrgFriendlyName(), out exc);
            }
            finally
            {
                if (svccli.State == CommunicationState.Faulted)
                {
                    svccli.Abort();
                }
                else
                {
                    svccli.Close();
                }
            }

            if (exc != null)
            {
                throw new POExtensionException("Cloud returned error: " + exc.Code);
            }
            else if (retv == null)
            {
                throw new POExtensionException("Cloud unexpectedly returned null in response");
            }

            return retv;
        }

        /// <summary>
        /// Unlike retrieve and submit, a null Status is not rejected here; it is handed on as is to
        /// StatusWrapper in Execute.
        /// </summary>
        protected Status CloudCallUnsubscribe()
        {
            Status retv = null;
            ErrorCode exc = null;
            RegisterClient svccli = null;
            try
            {
                svccli = CreateRegisterClient(null);
                retv = svccli.Unsubscribe(GetOrgFeatureInfo(), GetVersionInfo(), out exc);
            }
            finally
            {
                if (svccli.State == CommunicationState.Faulted)
                {
                    svccli.Abort();
                }
                else
                {
                    svccli.Close();
                }
            }

            if (exc != null)
            {
                throw new POExtensionException("Cloud returned error: " + exc.Code);
            }

            return retv;
        }

        /// <summary>
        /// Public, but it depends on the context and system service set by Execute. A null key from
        /// the service is returned unchecked and then saved by Execute.
        /// </summary>
        public string CloudCallGetLicenseKey()
        {
            string strret = null;
            ErrorCode exc = null;
            OrgFeatureInfo ofinfo = GetOrgFeatureInfo();
            RegisterClient svccli = null;
            try
            {
                svccli = CreateRegisterClient(null);
                strret = svccli.GetLicenseKey(ofinfo, GetVersionInfo(), UserCount.GetEncryptedCount(ofinfo, m_svcSys), out exc);
            }
            finally
            {
                if (svccli.State == CommunicationState.Faulted)
                {
                    svccli.Abort();
                }
                else
                {
                    svccli.Close();
                }
            }

            if (exc != null)
            {
                throw new POExtensionException("Cloud returned error: " + exc.Code);
            }

            return strret;
        }

        protected ConfigEntityInfo GetConfigEntityInfo()
        {
            // All four keys are required; if any one is missing, nothing is built.
            if (!ConfigParams.ContainsKey("ConfigEntity")
                    || !ConfigParams.ContainsKey("ConfigNameField")
                    || !ConfigParams.ContainsKey("ConfigValueField")
                    || !ConfigParams.ContainsKey("ConfigNameFieldValue"))
            {
                throw new POExtensionException("Missing Config Params");
            }

            ConfigEntityInfo retv = new ConfigEntityInfo();
            retv.EntityName = ConfigParams["ConfigEntity"];
            retv.NameField = ConfigParams["ConfigNameField"];
            retv.ValueField = ConfigParams["ConfigValueField"];
            retv.NameFieldValue = ConfigParams["ConfigNameFieldValue"];
            return retv;
        }

        /// <summary>
        /// Uses the same entity and fields as the other configuration values, but targets its own
        /// row, whose name field holds "OrgLicenseKey".
        /// </summary>
        protected ConfigEntityInfo GetLicenseEntityInfo()
        {
            ConfigEntityInfo retv = GetConfigEntityInfo();
            retv.NameFieldValue = "OrgLicenseKey";
            return retv;
        }

        protected RegisterClient CreateRegisterClient(string strUriEndpoint)
        {
            // Endpoint resolution order is the argument, then the "UriEndpoint" config value, then
            // the built-in address; a blank value at each stage counts as absent. Every caller
            // here passes null.
            if (string.IsNullOrWhiteSpace(strUriEndpoint))
            {
                if (ConfigParams.ContainsKey("UriEndpoint"))
                {
                    strUriEndpoint = ConfigParams["UriEndpoint"];
                }

                if (string.IsNullOrWhiteSpace(strUriEndpoint))
                {
                    strUriEndpoint = "https://registration.example:443/PowerMarketingAutomation/PowerMarketingAutomation.svc";
                }
            }

            // HTTPS transport with buffer and message limits raised to int.MaxValue. Keep-alive is
            // off, so each call opens its own connection.
            HttpsTransportBindingElement httpsBindingElement = new HttpsTransportBindingElement();
            httpsBindingElement.MaxBufferPoolSize = int.MaxValue;
            httpsBindingElement.MaxReceivedMessageSize = int.MaxValue;
            httpsBindingElement.KeepAliveEnabled = false;
            var wcfBinding = new CustomBinding(httpsBindingElement);

            wcfBinding.SendTimeout = TimeSpan.FromMinutes(2);   //Fix for Time-Out Intermittency
            return new RegisterClient(wcfBinding, new System.ServiceModel.EndpointAddress(strUriEndpoint));
        }

        protected OrgFeatureInfo GetOrgFeatureInfo()
        {
            if (!ConfigParams.ContainsKey("FeatureCode"))
            {
                throw new POExtensionException("Missing Params");
            }

            OrgFeatureInfo retv = new OrgFeatureInfo();
            retv.FeatureCode = ConfigParams["FeatureCode"];
            // Organization id and unique name come from the plugin context captured in Execute.
            retv.OrgId = m_ctxt.OrganizationId;
            retv.UniqueOrgName = m_ctxt.OrganizationName;

            return retv;
        }

        protected VersionInfo GetVersionInfo()
        {
            VersionInfo retv = new VersionInfo();
            retv.ComponentVersion = GetPowerPackVersion();
            retv.CRMVersion = GetCrmVersion();

            return retv;
        }

        protected string GetPowerPackVersion()
        {
            if (!ConfigParams.ContainsKey("AppName"))
            {
                throw new POExtensionException("Missing AppName config parameter");
            }

            // Looks up the app module whose unique name equals AppName. Only the first match is
            // used, and null is returned when none exists.
            QueryExpression qe = new QueryExpression("appmodule");
            qe.ColumnSet = new ColumnSet(new string[] { "version" });
            qe.Criteria.AddCondition(new ConditionExpression("uniquename", ConditionOperator.Equal, ConfigParams["AppName"]));

            EntityCollection ec = m_svc.RetrieveMultiple(qe);
            if (ec.Entities.Count > 0)
            {
                return ec.Entities[0].GetAttributeValue<string>("version");
            }
            return null;
        }

        protected string GetCrmVersion()
        {
            RetrieveVersionRequest req = new RetrieveVersionRequest();
            RetrieveVersionResponse resp = (RetrieveVersionResponse)m_svc.Execute(req);
            if (resp == null)
            {
                // A missing response yields the literal "Unknown" rather than null.
                return "Unknown";
            }
            return resp.Version;
        }

        protected string GetOrgFriendlyName()
        {
            Entity organization = m_svc.Retrieve("organization", m_ctxt.OrganizationId, new ColumnSet("friendlyname"));
            if (organization != null && organization.Contains("friendlyname"))
            {
                return organization.GetAttributeValue<string>("friendlyname");
            }
            else
            {
                // Falls back to the context's unique organization name when friendlyname is
                // absent.
                return m_ctxt.OrganizationName;
            }
        }

        public void SaveLicenseKey(string strKey)
        {
            // Keeps one license row per organization. Rows named "OrgLicenseKey" are read newest
            // first through the system service. The newest row is updated only if its value
            // differs, and every older row is deleted. When no row exists, a new one is created.
            // Example: three matching rows give an optional update of row 0 and deletes of rows 1
            // and 2.
            lock (s_objSaveLicenseKeyLock)
            {
                ConfigEntityInfo cinfo = GetLicenseEntityInfo();

                QueryExpression qe = new QueryExpression(cinfo.EntityName);
                qe.ColumnSet = new ColumnSet(new string[] { cinfo.ValueField });
                qe.Criteria.AddCondition(cinfo.NameField, ConditionOperator.Equal, cinfo.NameFieldValue);

                // The descending order on createdon ensures that the row kept is the most recently
                // created one.
                qe.AddOrder("createdon", OrderType.Descending);

                EntityCollection ec = m_svcSys.RetrieveMultiple(qe);

                if (ec.Entities.Count > 0)
                {
                    Entity ent = ec.Entities[0];
                    // Ordinal string comparison; an unchanged key causes no update call.
                    if (strKey != ent.GetAttributeValue<string>(cinfo.ValueField))
                    {
                        ent[cinfo.ValueField] = strKey;
                        m_svcSys.Update(ent);
                    }
                    for (int i = 1; i < ec.Entities.Count; i++)
                    {
                        try
                        {
                            // Each delete is tried on its own and any exception is swallowed, so
                            // one failed delete does not stop the rest or the save.
                            m_svcSys.Delete(cinfo.EntityName, ec.Entities[i].Id);    
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    Entity newent = new Entity(cinfo.EntityName);
                    newent[cinfo.NameField] = cinfo.NameFieldValue;
                    newent[cinfo.ValueField] = strKey;
                    m_svcSys.Create(newent);
                }
            }
        }
    }
}
