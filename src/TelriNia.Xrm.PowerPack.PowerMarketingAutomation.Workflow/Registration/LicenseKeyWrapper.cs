/*
 * Packages a license key string as a data contract whose serialized form carries the key beside a
 * Success flag. The constructor refuses null, so an instance built through it starts with a
 * non-null key.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    using TelriNia.Xrm.PowerPack.RegistrationService;

    [DataContract]
    public class LicenseKeyWrapper : JSONserializable
    {
        private const string msgLICENSE_KEY_STRING_NULL = "License key string was null";

        public LicenseKeyWrapper(string strLicenseKey)
        {
            // Only null is rejected; an empty string passes and is stored as is.
            if (strLicenseKey == null)
            {
                throw new Exception(msgLICENSE_KEY_STRING_NULL);
            }

            this.LicenseKey = strLicenseKey;
        }

        [DataMember]
        public bool Success
        {
            // Always reports true; the empty setter discards any assigned value, so reading JSON
            // back cannot change it.
            get { return true; }
            set {}
        }

        [DataMember]
        public string LicenseKey { get; set; }
    }
}
