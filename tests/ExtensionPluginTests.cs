using System;
using System.Collections.Generic;
using System.Linq;
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using PowerMarketingAutomation.Host;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.Common.SolutionCleanup;
using Xunit;

namespace PowerMarketingAutomation.Tests
{
    public class ExtensionPluginTests
    {
        internal static string Run(FakeOrganization organization, string extensionName, string parameters, string unsecureConfig = null)
        {
            var outputs = organization.ExecutePlugin(new POExtensionPlugin(unsecureConfig, null), "poma_RunExtension",
                new ParameterCollection { ["ExtensionName"] = extensionName, ["Params"] = parameters });
            return (string)outputs["Result"];
        }

        [Fact]
        public void ListGivesTheCampaignNameFirstStepAndEverySteps()
        {
            var campaign = new Entity("campaign", Guid.NewGuid()) { ["name"] = "Spring" };
            var end = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "End", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710002) };
            var cancelled = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Stop", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710003) };
            var start = new Entity("campaignactivity", Guid.NewGuid())
            {
                ["name"] = "Start", ["data"] = "{}", ["description"] = "first", ["campaign"] = campaign.ToEntityReference(),
                ["stepactiontype"] = new OptionSetValue(722710000),
                ["truestepid"] = end.ToEntityReference(), ["falsestepid"] = cancelled.ToEntityReference()
            };
            campaign["firststepid"] = new EntityReference("campaignactivity", start.Id) { Name = "Start" };
            var other = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Other campaign's", ["campaign"] = new EntityReference("campaign", Guid.NewGuid()) };
            var organization = new FakeOrganization(campaign, start, end, cancelled, other);

            var json = Run(organization, "StepHandler", "list:" + campaign.Id);

            Assert.Contains("\"Success\":true", json);
            Assert.Contains("\"CampaignName\":\"Spring\"", json);
            Assert.Contains("\"FirstStep\":\"" + start.Id + "\"", json);
            Assert.Contains("\"FirstStepName\":\"Start\"", json);
            Assert.Contains("\"Next\":{\"FalseStep\":\"" + cancelled.Id + "\",\"TrueStep\":\"" + end.Id + "\"}", json);
            Assert.Contains("\"Type\":\"End (Cancelled)\"", json);
            Assert.DoesNotContain("Other campaign's", json);
            Assert.Equal(3, json.Split("\"Type\":").Length - 1);
        }

        [Fact]
        public void GetEntityGivesTheObjectTypeCodes()
        {
            var organization = new FakeOrganization();
            organization.Context.InitializeMetadata(new[]
            {
                Metadata("campaign", 4400), Metadata("campaignactivity", 4402), Metadata("activityparty", 135)
            });

            var json = Run(organization, "StepHandler", "getentity");

            Assert.Contains("\"CampaignOTC\":4400", json);
            Assert.Contains("\"CampaignStepOTC\":4402", json);
            Assert.Contains("\"CampaignAutomationOTC\":135", json);
            Assert.Contains("\"Success\":true", json);
        }

        private static EntityMetadata Metadata(string logicalName, int objectTypeCode)
        {
            var metadata = new EntityMetadata { LogicalName = logicalName };
            typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)objectTypeCode);
            return metadata;
        }

        [Fact]
        public void DelStepCountResetsTheListedRowsAndReportsAFault()
        {
            var party = new Entity("activityparty", Guid.NewGuid()) { ["campaignactivity"] = new EntityReference("campaignactivity", Guid.NewGuid()), ["allcampaignmemberactivityupdated"] = "true" };
            var organization = new FakeOrganization(party);

            var json = Run(organization, "StepHandler", "delstepcount:[\"" + party.Id + "\"]");

            Assert.Contains("\"Success\":true", json);
            var updated = organization.Service.Retrieve("activityparty", party.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal("false", updated["allcampaignmemberactivityupdated"]);
            Assert.Null(updated.GetAttributeValue<EntityReference>("campaignactivity"));

            var missing = Guid.NewGuid();
            json = Run(organization, "StepHandler", "delstepcount:[\"" + missing + "\"]");

            Assert.Contains("\"Success\":false", json);
            Assert.Contains(missing.ToString(), json);
        }

        [Fact]
        public void GetAutomationCampaignGivesAnEmptyPageForACampaignWithNoNurtureRecords()
        {
            var organization = new FakeOrganization();

            var json = Run(organization, "GetAutomationCampaign",
                "{\"NurtureCampaignID\":\"" + Guid.NewGuid() + "\",\"CurrentUserID\":\"" + Guid.NewGuid() + "\",\"PageNumber\":1,\"PageSize\":10}");

            Assert.Contains("\"entityCollection\":[]", json);
            Assert.Contains("\"TotalRecords\":0", json);
            Assert.Contains("\"MoreRecords\":false", json);
            Assert.Contains("\"PageSize\":10", json);
        }

        [Fact]
        public void AnUnknownExtensionNameIsRefused()
        {
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Run(new FakeOrganization(), "NoSuchExtension", ""));
            Assert.Contains("NoSuchExtension", ex.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheUninstallIsRefusedOnlyWhileDependentComponentsExist(bool anyExist)
        {
            var record = new Entity("yas_configuration", Guid.NewGuid())
            {
                ["yas_name"] = "PowerPackCleanup",
                ["yas_value"] = "{\"AnyExist\":" + anyExist.ToString().ToLower() + ",\"Success\":true,\"ErrorMessage\":\"\"}"
            };
            var organization = new FakeOrganization(record);
            var config = "<config><powerPackName>Power Marketing Automation</powerPackName><entityName>yas_configuration</entityName>"
                + "<nameField>yas_name</nameField><valueField>yas_value</valueField><cleanupExtensionMessage>PowerPackCleanup</cleanupExtensionMessage></config>";
            var validator = new SolutionComponentValidator(config, null);

            var run = Record.Exception(() => organization.ExecutePlugin(validator, "Uninstall", new ParameterCollection()));

            if (anyExist)
                Assert.Contains("Power Marketing Automation cannot be uninstalled", Assert.IsType<InvalidPluginExecutionException>(run).Message);
            else
                Assert.Null(run);
        }
    }
}
