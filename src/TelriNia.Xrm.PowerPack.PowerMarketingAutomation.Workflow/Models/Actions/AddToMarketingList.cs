using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    /// <summary>
    /// Class that defines the  AddToMarketing List. This class will allow Marketing list to be taken as a input and add the incoming entity to the specific marketing list
    /// </summary>
    [DataContract()]
    public class AddToMarketingList : BaseAction
    {
        /// <summary>
        /// Id of the marketing list to add to. Guid.Empty is rejected before any service call.
        /// </summary>
        [DataMember()]
        public Guid Guid { get; set; }

        /// <summary>
        /// The function accepts organisation service and entity reference object as a parameter. 
        /// This function will add the incoming entity to the selected marketing list to a workflow and 
        /// corresponding crm entity object is passed 
        /// and will add the incoming entity to the selected marketing list
        /// </summary>
        /// <param name="regarding">
        /// The incoming entity reference that has to be added to the marketing list.
        /// </param>
        /// <param name="service">
        /// organisation service object based on the target CRM instance.
        /// </param>
        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //check for empty argument exceptions.
            if (Guid == System.Guid.Empty) throw new ArgumentException("guid");

            // Every failure, including the invalid-list error below, is rethrown as
            // InvalidOperationException with the inner exception text in its message.
            try
            {

                //get the marketing list attached to the step along with the dynamic visibility property.
                Entity list = service.Retrieve("list", Guid, new Microsoft.Xrm.Sdk.Query.ColumnSet("powerdynamicvisibility"));

                if (list != null)
                {
                    // A missing flag reads as false, so a list without it is treated as a static
                    // list and gets the member.
                    var powerDynamicVisibility = list.GetAttributeValue<bool>("powerdynamicvisibility");

                    //only add the incoming entity to the marketing list if the list isnt a dynamic list. 
                    if (powerDynamicVisibility == false)
                    {
                        // Only the regarding record's id is added. Its type is not checked here.
                        var addMembersListRequest = new Microsoft.Crm.Sdk.Messages.AddListMembersListRequest();
                        addMembersListRequest.MemberIds = new[] { regarding.Id };
                        addMembersListRequest.ListId = Guid;

                        service.Execute(addMembersListRequest);
                        
                        return true;
                    }
                    else
                    {
                        // Dynamic lists are left untouched. False tells the caller that no member
                        // was added.
                        return false;
                    }
                }
                else
                {
                    throw new InvalidOperationException("A valid list is required to perform this action.");
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the addToMarketingList workflow. \n : {0}", e));
            }
        }

        // DataContract and DataMember is meant for serialization
    }
}
