using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class RemoveFromMarketingList : BaseAction
    {
        [DataMember]
        public Guid Guid { get; set; }


        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);
            Guid listGuid = Guid;
            if (listGuid == Guid.Empty)
                throw new ArgumentException("Error: ", "Guid undefined!");
            try
            {
                var list = service.Retrieve("list", listGuid, new ColumnSet(new string[] {"donotmassrem"}));
                // When donotmassrem is true, removal is blocked. A missing value reads as false.
                bool dontremove = list.GetAttributeValue<bool>("donotmassrem");

                // The membership lookup lets a record that is not on the list return false instead
                // of issuing a remove. Ids are embedded as plain GUID strings.
                var listFetch = "<fetch mapping='logical' version='1.0'>" +
                                "<entity name='listmember'>" +
                                "<attribute name='listid' />" +
                                "<attribute name='entityid' />" +
                                "<attribute name='listmemberid' />" +
                                "<filter type='and'>" +
                                "<condition attribute='listid' operator='eq' value='" +
                                list.Id.ToString() +
                                "' />";
                if (regarding.LogicalName == "lead")
                    listFetch += "<condition attribute='entityid' operator='eq' value='" + regarding.Id.ToString() + "' />";
                else
                    listFetch += "<condition attribute='entityid' operator='eq' value='" + regarding.Id.ToString() + "' />";

                listFetch += "</filter></entity></fetch>";

                var search = service.RetrieveMultiple(new FetchExpression(listFetch));
                // Returns false both when the list blocks removal and when the record is not a
                // member.
                if (!dontremove && search.Entities.Count > 0)
                {
                    var marketingListRequest = new RemoveMemberListRequest();
                    marketingListRequest.ListId = listGuid;
                    marketingListRequest.EntityId = regarding.Id;

                    service.Execute(marketingListRequest);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("ERROR: {0}", ex));
            }
        }
    }
}
