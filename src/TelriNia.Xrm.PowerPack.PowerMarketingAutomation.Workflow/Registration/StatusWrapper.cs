/*
 * Wraps a Status value as a data contract serialized beside a Success flag; its constructor stores
 * the argument without checking it.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using TelriNia.Xrm.PowerPack.RegistrationService;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class StatusWrapper : JSONserializable
    {
        public StatusWrapper(Status status)
        {
            Status = status;
        }

        [DataMember]
        public bool Success
        {
            // Fixed at true; the empty setter ignores assignments from callers or the serializer.
            get { return true; }
            set {}
        }

        [DataMember]
        public Status Status { get; set; }
    }
}
