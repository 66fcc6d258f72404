/*
 * Defines data contracts that the DataContract serializer maps to a response with a status code, a
 * status text and a nested data object. The nested object holds hash, global hash, new hash, URL
 * and long URL strings.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    [DataContract]
    public class BitlyShortenBody
    {

        /// <summary>
        /// IsRequired makes deserialization fail if status_code, status_txt or data is missing,
        /// while any Data member may be absent and then stays null.
        /// </summary>
        [DataMember(IsRequired = true, Name = "status_code")]
        public string status_code { get; set; }

        [DataMember(IsRequired = true, Name = "status_txt")]
        public string status_txt { get; set; }

        [DataMember(IsRequired = true, Name = "data")]
        public Data data { get; set; }
    }

    [DataContract]
    public class Data
    {

        [DataMember(IsRequired = false, Name= "global_hash")]
        public string global_hash { get; set; }

        [DataMember(IsRequired = false, Name = "hash")]
        public string hash { get; set; }

 
        [DataMember(IsRequired = false, Name = "long_url")]
        public string long_url { get; set; }

        [DataMember(IsRequired = false, Name = "new_hash")]
        public string new_hash { get; set; }

        [DataMember(IsRequired = false, Name = "url")]
        public string url { get; set; }
    }
}
