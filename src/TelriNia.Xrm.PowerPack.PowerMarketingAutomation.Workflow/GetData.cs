using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using System.Activities;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow
{
    /// <summary>
    /// Get the data and the next campaign step from the campaign action, and assign the step type to a variable used to run the correct code
    /// </summary>
    public class GetData : CodeActivity
    {
        /// <summary>
        /// The triggered Campaign Step to process
        /// </summary>
        [Input("Campaign Step In")]
        [ReferenceTarget("poma_campaignstep")]
        public InArgument<EntityReference> CampaignStepIn { get; set; }

        /// <summary>
        /// The type of campaign step determines what workflow actions to run for this step
        /// </summary>
        [Output("Step Type")]
        [AttributeTarget("poma_campaignstep", "poma_steptype")]
        public OutArgument<OptionSetValue> StepType { get; set; }
        /// <summary>
        /// Populated with the Data value from the campaign step
        /// </summary>
        [Output("Data")]
        public OutArgument<string> Data { get; set; }
        /// <summary>
        /// Places the next true step index number here so the Workflow can process the next appropriate step when it is done
        /// </summary>
        [Output("Next True Step")]
        [ReferenceTarget("poma_campaignstep")]
        public OutArgument<EntityReference> NextTrueStep { get; set; }
        /// <summary>
        /// Places the next false step index number here so the Workflow can process the next appropriate step when it is done
        /// </summary>
        [Output("Next False Step")]
        [ReferenceTarget("poma_campaignstep")]
        public OutArgument<EntityReference> NextFalseStep { get; set; }
        /// <summary>
        /// Passes through the campaign step to the condition so the condition can update the correct step with the result of the evaluation
        /// </summary>
        [Output("Campaign Step Out")]
        [ReferenceTarget("poma_campaignstep")]
        public OutArgument<EntityReference> CampaignStepOut { get; set; }
        /// <summary>
        /// Reads the triggered step and hands its fields to the workflow as outputs, so the
        /// workflow can branch on the step type.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The service runs as the workflow's user, so the retrieve below is subject to that
            // user's privileges on poma_campaignstep.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // A null Campaign Step In throws on .Id below, so the input must always be set.
            EntityReference campaignStepRef = CampaignStepIn.Get(executionContext);
            //Get the campaign step
            Entity cStep = service.Retrieve("poma_campaignstep", campaignStepRef.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet("poma_nexttruestep", "poma_data", "poma_steptype", "poma_nextfalsestep"));
            // GetAttributeValue returns null for an empty or absent column, so each output may be
            // null instead of raising an error.
            StepType.Set(executionContext, cStep.GetAttributeValue<OptionSetValue>("poma_steptype"));
            Data.Set(executionContext, cStep.GetAttributeValue<string>("poma_data"));
            // A step with no true or false successor leaves the matching output null.
            NextTrueStep.Set(executionContext, cStep.GetAttributeValue<EntityReference>("poma_nexttruestep"));
            NextFalseStep.Set(executionContext, cStep.GetAttributeValue<EntityReference>("poma_nextfalsestep"));
            // The original input reference is passed on unchanged, so the condition updates the
            // same record that was read.
            CampaignStepOut.Set(executionContext, campaignStepRef);
        }
    }
}
