/*
 * Tests for the extension plugin and the uninstall validator. Each test seeds a FakeOrganization
 * with records or metadata and calls POExtensionPlugin through Run with an extension name and a
 * parameter string. It then checks the JSON text that comes back in the Result output, or the
 * records the call left behind. The StepHandler cases cover listing a campaign's steps, object
 * type codes, step-count resets and paged nurture records. The last tests cover an unknown
 * extension name and the uninstall check, which reads a stored JSON flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// <summary>
        /// Builds POExtensionPlugin with the given unsecure configuration and a null secure
        /// configuration, and runs it under the poma_RunExtension message. The extension name and
        /// its raw parameter string go in as inputs, and the Result output is cast to string. Other
        /// test classes call this helper, so a change to the input names or the output key affects
        /// them too.
        /// </summary>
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
            // These steps set only the name, campaign and step type, so each must still be listed
            // even though it has no links or data.
            var end = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "End", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710002) };
            var cancelled = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Stop", ["campaign"] = campaign.ToEntityReference(), ["stepactiontype"] = new OptionSetValue(722710003) };
            var start = new Entity("campaignactivity", Guid.NewGuid())
            {
                ["name"] = "Start", ["data"] = "{}", ["description"] = "first", ["campaign"] = campaign.ToEntityReference(),
                ["stepactiontype"] = new OptionSetValue(722710000),
                ["truestepid"] = end.ToEntityReference(), ["falsestepid"] = cancelled.ToEntityReference()
            };
            // The reference carries its Name, and the test expects the listing to report
            // FirstStepName from that name.
            campaign["firststepid"] = new EntityReference("campaignactivity", start.Id) { Name = "Start" };
            // This step belongs to a different, unsaved campaign and must be filtered out by the
            // campaign lookup.
            var other = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Other campaign's", ["campaign"] = new EntityReference("campaign", Guid.NewGuid()) };
            var organization = new FakeOrganization(campaign, start, end, cancelled, other);

            // The parameter string is the verb "list:" followed directly by the campaign id, with
            // no separator.
            var json = Run(organization, "StepHandler", "list:" + campaign.Id);

            Assert.Contains("\"Success\":true", json);
            Assert.Contains("\"CampaignName\":\"Spring\"", json);
            Assert.Contains("\"FirstStep\":\"" + start.Id + "\"", json);
            Assert.Contains("\"FirstStepName\":\"Start\"", json);
            // The expected Next object lists FalseStep before TrueStep, so any change to the
            // serialised order breaks this exact match.
            Assert.Contains("\"Next\":{\"FalseStep\":\"" + cancelled.Id + "\",\"TrueStep\":\"" + end.Id + "\"}", json);
            Assert.Contains("\"Type\":\"End (Cancelled)\"", json);
            Assert.DoesNotContain("Other campaign's", json);
            // Splitting on the key and subtracting one counts its occurrences: three steps of this
            // campaign give three "Type" keys, and the other campaign's step adds none.
            Assert.Equal(3, json.Split("\"Type\":").Length - 1);
        }

        [Fact]
        public void GetEntityGivesTheObjectTypeCodes()
        {
            var organization = new FakeOrganization();
            // The three logical names map to the three OTC fields checked below, in this order:
            // campaign, campaign step and automation.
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

        /// <summary>
        /// ObjectTypeCode has no public setter, so reflection sets it. The value is boxed as int?
        /// to match the property type.
        /// </summary>
        private static EntityMetadata Metadata(string logicalName, int objectTypeCode)
        {
            var metadata = new EntityMetadata { LogicalName = logicalName };
            typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)objectTypeCode);
            return metadata;
        }

        [Fact]
        public void DelStepCountResetsTheListedRowsAndReportsAFault()
        {
            // The party starts flagged "true" and linked to a step, so the reset's effect on both
            // columns can be seen.
            var party = new Entity("activityparty", Guid.NewGuid()) { ["campaignactivity"] = new EntityReference("campaignactivity", Guid.NewGuid()), ["allcampaignmemberactivityupdated"] = "true" };
            var organization = new FakeOrganization(party);

            // The ids go in as a JSON array after the "delstepcount:" prefix.
            var json = Run(organization, "StepHandler", "delstepcount:[\"" + party.Id + "\"]");

            Assert.Contains("\"Success\":true", json);
            var updated = organization.Service.Retrieve("activityparty", party.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            // The flag is stored as the string "false", not a boolean.
            Assert.Equal("false", updated["allcampaignmemberactivityupdated"]);
            Assert.Null(updated.GetAttributeValue<EntityReference>("campaignactivity"));

            var missing = Guid.NewGuid();
            // An id with no matching party must not throw. The call reports Success false and
            // names the id that failed.
            json = Run(organization, "StepHandler", "delstepcount:[\"" + missing + "\"]");

            Assert.Contains("\"Success\":false", json);
            Assert.Contains(missing.ToString(), json);
        }

        [Fact]
        public void GetAutomationCampaignGivesAPageOfTheLatestNurtureRecordOfEachName()
        {
            var campaignId = Guid.NewGuid();
            // Local function that builds one nurture record. The campaign id goes into
            // msdyncrm_salesacceleratorid, and the creation time is set at 08:00 UTC on the given
            // day, so records sort by day.
            Entity Nurture(Guid campaign, string name, int stepType, int day) => new Entity("msdyncrm_msdyncrm_salesaccelerator_msdy_4f02f68cf90147ea96f54cb08fe6175e", Guid.NewGuid())
            {
                ["msdyncrm_salesacceleratorid"] = campaign, ["msdyncrm_activitytype"] = "printhousemailing", ["msdyncrm_name"] = name,
                ["msdyncrm_salesacceleratorstepid"] = Guid.NewGuid(), ["msdyncrm_steptype"] = new OptionSetValue(stepType),
                ["createdon"] = new DateTime(2026, 5, day, 8, 0, 0, DateTimeKind.Utc)
            };
            // A second "Flyer" created later than the first. Only this one should appear, because
            // the listing keeps the latest record of each name.
            var laterFlyer = Nurture(campaignId, "Flyer", 722710002, 20);
            // The local campaign shares its id with the nurture campaign being queried, and it is
            // expected as the oldest row in the listing.
            var local = new Entity("msdyncrm_localmarketingcampaign", campaignId) { ["msdyncrm_name"] = "Local", ["createdon"] = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc) };
            // Four nurture rows and one local campaign. The row for another campaign id is
            // excluded, and the two Flyers collapse into one, which leaves 3 rows in total.
            var organization = new FakeOrganization(Nurture(campaignId, "Flyer", 722710000, 10), laterFlyer,
                Nurture(campaignId, "Catalogue", 722710000, 15), Nurture(Guid.NewGuid(), "Other", 722710002, 25), local);
            // Sends the request as JSON with a fresh user id on every call. Only the campaign id
            // and the paging values affect what is checked.
            string Page(int number, int size) => Run(organization, "GetAutomationCampaign",
                "{\"NurtureCampaignID\":\"" + campaignId + "\",\"CurrentUserID\":\"" + Guid.NewGuid() + "\",\"PageNumber\":" + number + ",\"PageSize\":" + size + "}");

            var culture = CultureInfo.CurrentCulture;
            // The culture is switched so the test can show that CreatedOn ignores it. Under en-GB
            // the expected text below is still month first.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            string json;
            try
            {
                json = Page(1, 10);
            }
            finally
            {
                // Restoring the culture in finally keeps a failed call from leaking en-GB into
                // other tests on the same thread.
                CultureInfo.CurrentCulture = culture;
            }

            // The rows come newest first: Flyer from the 20th with StepType "Action", then
            // Catalogue from the 15th. The forward slashes are escaped as \/ in the JSON.
            Assert.Contains("\"entityCollection\":[{\"CreatedOn\":\"05\\/20\\/2026 08:00 AM\",\"EntityID\":\"" + laterFlyer["msdyncrm_salesacceleratorstepid"]
                + "\",\"EntityName\":\"campaignactivity\",\"FullName\":\"Flyer\",\"Name\":\"Flyer\",\"StepType\":\"Action\"},{\"CreatedOn\":\"05\\/15\\/2026 08:00 AM\"", json);
            // Catalogue's record uses the other step type, which is expected as "Wait". The local
            // campaign follows it, identified by the campaign id itself.
            Assert.Contains("\"FullName\":\"Catalogue\",\"Name\":\"Catalogue\",\"StepType\":\"Wait\"},{\"CreatedOn\":\"05\\/01\\/2026 08:00 AM\",\"EntityID\":\"" + campaignId, json);
            Assert.Contains("\"TotalRecords\":3", json);
            Assert.Contains("\"MoreRecords\":false", json);
            Assert.DoesNotContain("Other", json);

            // A page size of 2 against 3 rows leaves one row over, so MoreRecords is true and the
            // oldest row, Local, is not on page 1.
            json = Page(1, 2);
            Assert.Contains("\"MoreRecords\":true", json);
            Assert.DoesNotContain("Local", json);
            // Page 2 of size 2 skips two rows and holds only the third, the local campaign, shown
            // with EntityName "localmarketingcampaign".
            json = Page(2, 2);
            Assert.Contains("\"entityCollection\":[{\"CreatedOn\":\"05\\/01\\/2026 08:00 AM\",\"EntityID\":\"" + campaignId + "\",\"EntityName\":\"localmarketingcampaign\",\"FullName\":\"Local\"", json);
            Assert.Contains("\"TotalRecords\":3", json);
            // Page 3 skips four rows, which is past the end, so the collection is empty while
            // TotalRecords still reports all 3.
            json = Page(3, 2);
            Assert.Contains("\"entityCollection\":[]", json);
            Assert.Contains("\"TotalRecords\":3", json);
        }

        [Fact]
        public void AnUnknownExtensionNameIsRefused()
        {
            // An unknown extension name throws instead of returning a JSON failure, and the
            // message names the extension.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Run(new FakeOrganization(), "NoSuchExtension", ""));
            Assert.Contains("NoSuchExtension", ex.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheUninstallIsRefusedOnlyWhileDependentComponentsExist(bool anyExist)
        {
            // The cleanup record's value is JSON whose AnyExist flag decides whether the uninstall
            // is blocked.
            var record = new Entity("yas_configuration", Guid.NewGuid())
            {
                ["yas_name"] = "PowerPackCleanup",
                ["yas_value"] = "{\"AnyExist\":" + anyExist.ToString().ToLower() + ",\"Success\":true,\"ErrorMessage\":\"\"}"
            };
            var organization = new FakeOrganization(record);
            // The XML configuration names the entity, its name and value fields, and the cleanup
            // message to look up. The power pack name is echoed in the refusal text.
            var config = "<config><powerPackName>Power Marketing Automation</powerPackName><entityName>yas_configuration</entityName>"
                + "<nameField>yas_name</nameField><valueField>yas_value</valueField><cleanupExtensionMessage>PowerPackCleanup</cleanupExtensionMessage></config>";
            var validator = new SolutionComponentValidator(config, null);
            // Same configuration, but it looks for a record name that does not exist, so there is
            // no stored flag to block on.
            var noRecordValidator = new SolutionComponentValidator(config.Replace(">PowerPackCleanup<", ">OtherPackCleanup<"), null);

            // Record.Exception captures a throw without failing the test, so both outcomes can be
            // checked in one place.
            var run = Record.Exception(() => organization.ExecutePlugin(validator, "Uninstall", new ParameterCollection()));

            if (anyExist)
                Assert.Contains("Power Marketing Automation cannot be uninstalled", Assert.IsType<InvalidPluginExecutionException>(run).Message);
            else
                Assert.Null(run);
            // With no matching record the uninstall always proceeds, whatever AnyExist holds in
            // the other record.
            Assert.Null(Record.Exception(() => organization.ExecutePlugin(noRecordValidator, "Uninstall", new ParameterCollection())));
        }
    }
}
