/*
 * Wraps a RetrieveResults reply as a data contract that serializes it beside a Success flag. The
 * constructor throws ArgumentNullException on a null reply, so a built instance starts with a
 * non-null Response.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    using TelriNia.Xrm.PowerPack.RegistrationService;

    [DataContract]
    public class RetrieveResponseWrapper : JSONserializable
    {
        private const string msgASSEMBLY_INFO_RESP_NULL = "Assembly info response was null. Abort.";

        public RetrieveResponseWrapper(RetrieveResults resp)
        {
            if (resp == null)
            {
                throw new ArgumentNullException(msgASSEMBLY_INFO_RESP_NULL);
            }

            this.Response = resp;
        }

        [DataMember]
        public bool Success
        {
            // Always true; the empty setter drops any value, so deserializing JSON cannot mark
            // this wrapper as failed.
            get { return true; }
            set {}
        }

        [DataMember]
        public RetrieveResults Response { get; set; }
    }
}
