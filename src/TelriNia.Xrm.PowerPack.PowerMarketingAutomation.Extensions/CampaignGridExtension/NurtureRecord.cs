/*
 * Data holder for one nurture record; every field, including the identifier and the creation time,
 * is kept as a string.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.CampaignGridExtension
{
    public class NurtureRecord
    {
        public string EntityName { get; set; }
        public string EntityID { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public string StepType { get; set; }
        public string CreatedOn { get; set; }
    }
}
