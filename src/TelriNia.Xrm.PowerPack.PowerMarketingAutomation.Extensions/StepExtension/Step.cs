/*
 * Serializable data contract for one step: its campaign, its own id, a name and description, an
 * optional parent id with a ParentPath flag, a type string with a free-form data string, and the
 * following steps held in a NextStep.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    [DataContract]
    public class Step
    {
        [DataMember]
        public Guid? Campaign { get; set; }
        [DataMember]
        public Guid? Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public Guid? ParentId { get; set; }
        
        [DataMember]
        public bool ParentPath { get; set; }

        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public NextStep Next { get; set; }
    }
}
