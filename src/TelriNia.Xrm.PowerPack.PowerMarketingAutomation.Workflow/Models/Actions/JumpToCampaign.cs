/*
 * Records a jump into a campaign step by creating a bulkoperation record. The record references
 * the lead or contact, the campaign and the step id. Both ids must be non-empty before anything is
 * created.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class JumpToCampaign : BaseAction
    {
        [DataMember]
        public Guid CampaignId { get; set; }
        [DataMember]
        public Guid StepId { get; set; }


        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Guid campaignId = CampaignId;
            if (CampaignId == Guid.Empty)
                throw new ArgumentNullException("Error: ", "CampaignId undefined!");

            Guid stepId = StepId;
            if (StepId == Guid.Empty)
                throw new ArgumentNullException("Error: ", "StepId undefined!");

            try
            {
                Entity bulkOperation = new Entity("bulkoperation");

                // Only lead and contact set a party field; any other type creates the record with
                // neither field. A null regarding fails here and surfaces as
                // InvalidOperationException.
                if (regarding.LogicalName == "lead")
                    bulkOperation["leadid"] = regarding;
                else if (regarding.LogicalName == "contact")
                    bulkOperation["contactid"] = regarding;

                bulkOperation["campaign"] = new EntityReference("campaign", campaignId);
                // The step id is stored as a reference typed "systemjob".
                bulkOperation["systemjob"] = new EntityReference("systemjob", stepId);

                service.Create(bulkOperation);
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("ERROR: {0}", ex));
            }
        }
    }
}
