/*
 * Starts a workflow on a record through ExecuteWorkflowRequest. It reads the workflow's
 * primaryentity. When that entity and the regarding record are both lead or both contact, it
 * replaces the configured EntityId with the regarding id.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class RunWorkflow : BaseAction
    {
        [DataMember]
        public Guid WorkflowId { get; set; }
        [DataMember]
        public Guid EntityId { get; set; }


        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);
            Guid workflowGuid = WorkflowId;
            // The configured id is only a fallback; the primaryentity check below may replace it.
            Guid entityID = EntityId;

            if (workflowGuid == Guid.Empty)
                throw new ArgumentException("Error: ", "Workflow GUID undefined!");

            try
            {
                // Only primaryentity is read, since it alone decides whether the regarding id
                // applies.
                var wf = service.Retrieve("workflow", workflowGuid, new ColumnSet("primaryentity"));
                if (wf != null)
                {
                    // For example, a contact workflow with a lead regarding keeps EntityId.
                    // Workflows on entities other than lead and contact always use the configured
                    // value.
                    if (wf.GetAttributeValue<string>("primaryentity") == "lead" && regarding.LogicalName == "lead")
                    {
                        entityID = regarding.Id;
                    }
                    if (wf.GetAttributeValue<string>("primaryentity") == "contact" &&
                        regarding.LogicalName == "contact")
                    {
                        entityID = regarding.Id;
                    }
                }

                // This throw is inside the try, so callers receive it wrapped in
                // InvalidOperationException.
                if (entityID == Guid.Empty)
                    throw new ArgumentException("Error: ", "Entity GUID undefined! Is the type of the entity and the selected type of the regarding object identically?");

                var workflow = new ExecuteWorkflowRequest();
                workflow.WorkflowId = workflowGuid;
                workflow.EntityId = entityID;

                var response = (ExecuteWorkflowResponse) service.Execute(workflow);
                // Returns true when the execute call yields a response; errors are wrapped by the
                // catch below.
                return response != null;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("ERROR: {0}", ex));
            }
        }
    }
}
