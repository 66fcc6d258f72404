/*
 * Serializable pair of optional step identifiers, one to follow on a true outcome and one on a
 * false outcome.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    [DataContract]
    public class NextStep
    {
        [DataMember]
        public Guid? TrueStep { get; set; }
        [DataMember]
        public Guid? FalseStep { get; set; }
    }
}
