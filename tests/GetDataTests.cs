/*
 * Runs the GetData workflow activity against a seeded campaign step and checks that each output
 * comes straight from the step's stored columns. The step's type, its data string and its two
 * next-step links are read out, and the input reference is handed back as CampaignStepOut. The
 * extern alias reaches the workflow assembly's GetData type, which could otherwise clash with the
 * same namespace in another referenced assembly.
 */
extern alias workflow;
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using PowerMarketingAutomation.Host;
using Xunit;
using GetData = workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.GetData;

namespace PowerMarketingAutomation.Tests
{
    public class GetDataTests
    {
        [Fact]
        public void HandsBackTheStepsTypeDataAndNextSteps()
        {
            var trueStep = new Entity("poma_campaignstep", Guid.NewGuid());
            var falseStep = new Entity("poma_campaignstep", Guid.NewGuid());
            // The data string is not valid JSON, so an exact match on the Data output shows the
            // activity passes it through as text without parsing it.
            var step = new Entity("poma_campaignstep", Guid.NewGuid())
            {
                ["poma_steptype"] = new OptionSetValue(722710001),
                ["poma_data"] = "{\"PowerEmailOpenCheck\"{}",
                ["poma_nexttruestep"] = trueStep.ToEntityReference(),
                ["poma_nextfalsestep"] = falseStep.ToEntityReference()
            };
            // Both next steps are seeded as records, so the references can be resolved if the
            // activity reads them.
            var organization = new FakeOrganization(step, trueStep, falseStep);

            var outputs = organization.InvokeActivity(new GetData(), new Dictionary<string, object> { ["CampaignStepIn"] = step.ToEntityReference() });

            Assert.Equal(722710001, ((OptionSetValue)outputs["StepType"]).Value);
            Assert.Equal("{\"PowerEmailOpenCheck\"{}", outputs["Data"]);
            Assert.Equal(trueStep.Id, ((EntityReference)outputs["NextTrueStep"]).Id);
            Assert.Equal(falseStep.Id, ((EntityReference)outputs["NextFalseStep"]).Id);
            // The activity also returns its input step as an output, so later workflow steps can
            // pass it along.
            Assert.Equal(step.Id, ((EntityReference)outputs["CampaignStepOut"]).Id);
        }
    }
}
