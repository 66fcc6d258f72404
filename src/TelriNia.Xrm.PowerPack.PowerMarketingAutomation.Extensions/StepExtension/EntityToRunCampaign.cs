/*
 * Plain holder for a record's logical name, name, Guid id and member type, with no serialization
 * attributes.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    public class EntityToRunCampaign
    {
        public String LogicalName { get; set; }

        public String Name { get; set; }

        public Guid Id { get; set; }

        public String MemberType { get; set; }


    }
}
