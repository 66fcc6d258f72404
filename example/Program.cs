// Does the host's part: an in-memory organization holding a campaign with a few steps; runs the extension
// plug-in with StepHandler "list:" and GetData through the workflow invoker, and prints what they hand back.
extern alias workflow;
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using PowerMarketingAutomation.Host;
using TelriNia.Xrm.Common;
using GetData = workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.GetData;

// The campaign and three campaignactivity rows form a small branching flow: the two plain steps
// share one stepactiontype value, and the step built next uses another value and points at them
// through truestepid and falsestepid.
var campaign = new Entity("campaign", Guid.NewGuid()) { ["name"] = "Spring newsletter" };
var thanks = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Thank you", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710002) };
var reminder = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Reminder", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710002) };
var opened = new Entity("campaignactivity", Guid.NewGuid())
{
    ["name"] = "Opened?", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710001),
    ["truestepid"] = thanks.ToEntityReference(), ["falsestepid"] = reminder.ToEntityReference()
};
// This is set only after the opened step is built, because it needs that step's id, and the
// reference also carries the step's name.
campaign["firststepid"] = new EntityReference("campaignactivity", opened.Id) { Name = "Opened?" };

// For its next true and false steps, this poma_campaignstep reuses the ids of the thanks and
// reminder activities, but under the poma_campaignstep logical name.
var step = new Entity("poma_campaignstep", Guid.NewGuid())
{
    ["poma_steptype"] = new OptionSetValue(722710001),
    ["poma_data"] = "{\"PowerEmailOpenCheck\"{\"Subject\":\"Spring\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}",
    ["poma_nexttruestep"] = new EntityReference("poma_campaignstep", thanks.Id),
    ["poma_nextfalsestep"] = new EntityReference("poma_campaignstep", reminder.Id)
};

var organization = new FakeOrganization(campaign, opened, thanks, reminder, step);

// The plug-in runs under the poma_RunExtension message, and Params joins the "list:" prefix to the
// campaign id, giving "list:" followed by the Guid in its default text form.
var outputs = organization.ExecutePlugin(new POExtensionPlugin(null, null), "poma_RunExtension",
    new ParameterCollection { ["ExtensionName"] = "StepHandler", ["Params"] = "list:" + campaign.Id });
Console.WriteLine("StepHandler list:");
Console.WriteLine(outputs["Result"]);

Console.WriteLine();
Console.WriteLine("GetData:");
foreach (var output in organization.InvokeActivity(new GetData(), new Dictionary<string, object> { ["CampaignStepIn"] = step.ToEntityReference() }))
{
    // References print as their logical name and id, option sets print as their integer value, and
    // any other output prints as it is.
    var value = output.Value is EntityReference reference ? reference.LogicalName + " " + reference.Id
        : output.Value is OptionSetValue option ? option.Value.ToString() : output.Value;
    Console.WriteLine("  " + output.Key + ": " + value);
}
