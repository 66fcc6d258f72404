/*
 * Turns registration-service results into JSON text and reads registration form values back from
 * JSON, both through DataContractJsonSerializer. The wrappers that derive from JSONserializable
 * pair a Success flag with a service result, a status or a license key. Their ToJSONString
 * serializes the runtime type, so the output holds each wrapper's own data members.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public abstract class JSONserializable
    {
        protected JSONserializable() { }

        public string ToJSONString()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // GetType() rather than the base type makes the serializer write the derived
                // wrapper's data members.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
                ser.WriteObject(ms, this);
                // Rewinds after writing; reading from the end position would return an empty
                // string.
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }


    }

    [DataContract]
    public class RetrieveResponseWrapper: JSONserializable
    {
        public RetrieveResponseWrapper(TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults resp)
        {
            if (resp == null) { throw new ArgumentNullException("resp"); };

            this.Response = resp;
        }

		[DataMember]
		public bool Success { 
            // Always serializes as true; the empty setter makes it a writable data member that
            // ignores incoming values.
            get {return true;}

            set{ }
        }

        [DataMember]
        public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults Response { get; set; }




    }

        [DataContract]
    public class StatusWrapper : JSONserializable
    {
        [DataMember]
        public bool Success { 
            get { return true; }
            set { }
            
         }

        public StatusWrapper(TelriNia.Xrm.PowerPack.RegistrationService.Status status)
        {
            this.Status = status;
        }

        [DataMember]
        public TelriNia.Xrm.PowerPack.RegistrationService.Status Status { get; set; }
   
    }





    public class RegFormValuesWrapper
    {
        public  static TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues GetRegFormValues(string strJSON)
        {

            // The JSON reader takes a byte stream, so the text is encoded as UTF-8 first; a null
            // strJSON makes GetBytes throw.
            using(MemoryStream ms =
                new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strJSON)))
            {

                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues));
                return (TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues)ser.ReadObject(ms);
            }

        }

    }

    [DataContract]
    public class LicenseKeyWrapper : JSONserializable
    {

        [DataMember]
        public bool Success { 
            get { return true; }
            set { }
            
         }

        public LicenseKeyWrapper(string strLicenseKey)
        {
            // Only null is rejected; an empty key is accepted and serialized as is.
            if (strLicenseKey == null)
            {
                throw new Exception("licenseKey argument was null");
            }
            
            this.LicenseKey = strLicenseKey;
        }
        [DataMember]
        public string LicenseKey { get;set;}

    }

}
