/*
 * Carries the grid request both ways. Execute reads the campaign ID, user ID and paging values
 * from it, and fills TotalRecords and MoreRecords before returning.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.CampaignGridExtension
{
    [DataContract]
    public class PassedDetail
    {
        [DataMember]
        public string NurtureCampaignID { get; set; }
        [DataMember]
        public string CurrentUserID { get; set; }
        [DataMember]
        public string NurtureCampaignGridName { get; set; }
        [DataMember]
        public int PageNumber { get; set; }
        [DataMember]
        public int PageSize { get; set; }
        [DataMember]
        public string SortColumn { get; set; }
        [DataMember]
        public bool Descending { get; set; }
        [DataMember]
        public int TotalRecords { get; set; }
        [DataMember]
        public bool MoreRecords { get; set; }
    }
}
