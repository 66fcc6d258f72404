/*
 * Data contract carrying two counts, active and inactive users, each zero until set.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    [DataContract]
    public class StepReport
    {
        [DataMember]
        public int ActiveUsers { get; set; }
        [DataMember]
        public int InactiveUsers { get; set; }
    }
}
