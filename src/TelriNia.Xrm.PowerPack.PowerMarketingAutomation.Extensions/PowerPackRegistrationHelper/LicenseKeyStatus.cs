/*
 * Decides whether this organization holds a valid licence for one feature. Confirm reads the
 * newest stored key, Base64-decodes it and RSA-decrypts it under UserCount.s_kpEncrption. It then
 * checks the key's four fields against the feature code, organization id, organization name and
 * current time, and leaves null in Message on success or the reason otherwise;
 * CurrentRegistrationConfirmed follows from that. A cloud source, passed only through the
 * service-provider constructor, is tried after a failed stored key. ConfirmRegistration turns a
 * failure into a plug-in exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// The registration status of this organization: the stored licence key, opened with the product's public key,
    /// must name this feature and organization and an expiry that lies ahead
    /// </summary>
    [DataContract]
    public class LicenseKeyStatus : JSONserializable
    {
        /// <summary>
        /// Takes the organization id and name from the plug-in context. A null user id makes the
        /// SDK run the service as the system user, so reading the key does not depend on the
        /// caller's privileges.
        /// </summary>
        public LicenseKeyStatus(ConfigEntityInfo cinfo, string strFeatureCode, IServiceProvider pvdr, IGetLicenseKeyFromCloud cloud)
        {
            IPluginExecutionContext ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory svcFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            Confirm(cinfo, strFeatureCode, ctxt.OrganizationId, ctxt.OrganizationName, svcFactory.CreateOrganizationService(null), cloud);
        }

        public LicenseKeyStatus(ConfigEntityInfo cinfo, string strFeatureCode, Guid orgId, string strOrgName, IOrganizationService svc)
        {
            Confirm(cinfo, strFeatureCode, orgId, strOrgName, svc, null);
        }

        [DataMember]
        public bool CurrentRegistrationConfirmed { get; set; }

        [DataMember]
        public string Message { get; set; }

        public static void ConfirmRegistration(ConfigEntityInfo cinfo, string strFeatureCode, IServiceProvider pvdr)
        {
            LicenseKeyStatus status = new LicenseKeyStatus(cinfo, strFeatureCode, pvdr, null);
            if (!status.CurrentRegistrationConfirmed)
            {
                throw new InvalidPluginExecutionException("This organization is not registered for this power pack: " + status.Message);
            }
        }

        private void Confirm(ConfigEntityInfo cinfo, string strFeatureCode, Guid orgId, string strOrgName, IOrganizationService svc, IGetLicenseKeyFromCloud cloud)
        {
            string strKey = GetStoredKey(cinfo, svc);
            // A missing record or a null value column gives the no-key message and skips Verify.
            Message = strKey == null ? "No license key is stored." : Verify(strKey, strFeatureCode, orgId, strOrgName);
            if (Message != null && cloud != null)
            {
                try
                {
                    strKey = cloud.CloudCallGetLicenseKey();
                    // The fetched key is saved before Verify runs, so a key that then fails the
                    // check is stored anyway. If either call throws, the stored-key reason stays
                    // and gains the exception text.
                    cloud.SaveLicenseKey(strKey);
                    Message = Verify(strKey, strFeatureCode, orgId, strOrgName);
                }
                catch (Exception ex)
                {
                    Message = Message + " " + ex.Message;
                }
            }
            CurrentRegistrationConfirmed = Message == null;
        }

        private static string GetStoredKey(ConfigEntityInfo cinfo, IOrganizationService svc)
        {
            QueryExpression qe = new QueryExpression(cinfo.EntityName);
            qe.ColumnSet = new ColumnSet(new string[] { cinfo.ValueField });
            qe.Criteria.AddCondition(cinfo.NameField, ConditionOperator.Equal, cinfo.NameFieldValue);
            // If several records share the name, the one created last is read.
            qe.AddOrder("createdon", OrderType.Descending);

            EntityCollection ec = svc.RetrieveMultiple(qe);
            if (ec.Entities.Count > 0)
            {
                return ec.Entities[0].GetAttributeValue<string>(cinfo.ValueField);
            }
            return null;
        }

        /// <summary>
        /// Opens the key and checks it; returns null when it holds, else why not
        /// </summary>
        private static string Verify(string strKey, string strFeatureCode, Guid orgId, string strOrgName)
        {
            string strPlain;
            try
            {
                byte[] inputData = Convert.FromBase64String(strKey);
                Pkcs1Encoding eng = new Pkcs1Encoding(new RsaEngine());
                eng.Init(false, UserCount.s_kpEncrption);

                // When decrypting, the input block is the whole modulus in bytes, e.g. 256 for a
                // 2048-bit key, so a 512-byte input is read as two blocks. Math.Min keeps a short
                // last chunk inside the array.
                int inpBlockSize = eng.GetInputBlockSize();
                List<byte> deBytes = new List<byte>();
                for (int i = 0; i < inputData.Length; i += inpBlockSize)
                {
                    deBytes.AddRange(eng.ProcessBlock(inputData, i, Math.Min(inpBlockSize, inputData.Length - i)));
                }
                strPlain = new UnicodeEncoding().GetString(deBytes.ToArray());
            }
            catch (Exception)
            {
                // Bad Base64, a wrong key or bad padding all end here with the same message.
                return "The license key could not be verified.";
            }

            // feature code _ organization id _ organization name _ expiry
            string[] parts = strPlain.Split('_');
            // Exactly four parts are required, so an underscore inside any field makes the key
            // fail. The current organization name has its underscores removed before the
            // case-insensitive compare, so "My_Org" matches a key field "myorg", and a null name
            // compares as empty.
            if (parts.Length != 4
                    || !string.Equals(parts[0], strFeatureCode, StringComparison.OrdinalIgnoreCase)
                    || !Guid.TryParse(parts[1], out Guid keyOrgId) || keyOrgId != orgId
                    || !string.Equals(parts[2], (strOrgName ?? "").Replace("_", ""), StringComparison.OrdinalIgnoreCase))
            {
                return "The license key is not for this organization and feature.";
            }
            // The expiry is a DateTime.ToBinary value. A field that is not a number, or an instant
            // at or before now in UTC, counts as expired: a key that ran out a second ago fails
            // here.
            if (!long.TryParse(parts[3], out long expiry) || DateTime.FromBinary(expiry).ToUniversalTime() <= DateTime.UtcNow)
            {
                return "The license key has expired.";
            }
            return null;
        }
    }
}
