/*
 * Tests StepHandler by calling its private methods through reflection, since every public licensed
 * command stops at the licence check first. Each test seeds a FakeOrganization, calls one of the
 * methods a command would use, and then reads records back or checks the handler's public state,
 * such as Id, ErrorMessage, CampaignName or BitlyUrl. One _handler instance serves each test,
 * because xUnit builds a new class per test and that state carries over between calls within a
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FakeXrmEasy;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using PowerMarketingAutomation.Host;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension;
using Xunit;

namespace PowerMarketingAutomation.Tests
{
    /// <summary>
    /// The licensed commands stop at the licence check from the start; their work is tried behind it,
    /// through the private methods that each command calls.
    /// </summary>
    public class StepHandlerTests
    {
        private readonly StepHandler _handler = new StepHandler();

        /// <summary>
        /// Picks the private instance method with the given name and argument count. Single throws
        /// if two overloads share that count. The inner exception is rethrown so assertions see the
        /// type the method threw, not TargetInvocationException.
        /// </summary>
        private object Call(string method, params object[] arguments)
        {
            var found = typeof(StepHandler).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            try
            {
                return found.Invoke(_handler, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Reads the stored record back with all columns, so the test checks what was saved rather
        /// than the local copy.
        /// </summary>
        private static Entity Get(FakeOrganization organization, Entity entity)
        {
            return organization.Service.Retrieve(entity.LogicalName, entity.Id, new ColumnSet(true));
        }

        [Theory]
        [InlineData("addorupdatestep{{}}")]
        [InlineData("addcamp{0}|[]|null")]
        [InlineData("addbulk....[]")]
        [InlineData("setstep.........{{}}")]
        [InlineData("makebitly...http://contoso.com")]
        [InlineData("design......{0}|list|[]")]
        [InlineData("deletecamp...{0}")]
        [InlineData("report....{0}")]
        public void EachLicensedCommandStopsAtTheLicenceCheck(string command)
        {
            // string.Format turns "{{}}" into "{}" and puts a new id in place of {0}. The empty
            // organisation has no stored licence key, so every command fails the same way.
            var json = ExtensionPluginTests.Run(new FakeOrganization(), "StepHandler", string.Format(command, Guid.NewGuid()));

            Assert.Contains("\"Success\":false", json);
            Assert.Contains("not registered for this power pack: No license key is stored.", json);
        }

        [Fact]
        public void AddCreatesTheStepAndLinksItUnderItsParentOrUpdatesIt()
        {
            var campaign = new Entity("campaign", Guid.NewGuid());
            var parent = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Parent" };
            var next = new Entity("campaignactivity", Guid.NewGuid()) { ["name"] = "Next" };
            var organization = new FakeOrganization(campaign, parent, next);
            // The description is 2001 characters long, one more than the stored limit seen below.
            // ParentPath false links the new step under the parent's false branch.
            var step = new Step
            {
                Campaign = campaign.Id, Name = "Wait a day", Description = new string('d', 2001), Data = "{\"PowerWait\"{}", Type = "Decision",
                ParentId = parent.Id, ParentPath = false, Next = new NextStep { TrueStep = next.Id }
            };

            Call("CreateOrUpdateStep", organization.ServiceProvider, organization.Service, step);

            // A created step's id is left on _handler.Id.
            var created = organization.Service.Retrieve("campaignactivity", _handler.Id.Value, new ColumnSet(true));
            Assert.Equal("Wait a day", created["name"]);
            // The description is cut to 1996 characters and " ..." is added, 1996 + 4 = 2000
            // characters.
            Assert.Equal(new string('d', 1996) + " ...", created["description"]);
            Assert.Equal("{\"PowerWait\"{}", created["data"]);
            // The test expects the "Decision" step type to be stored as this option value.
            Assert.Equal(722710001, created.GetAttributeValue<OptionSetValue>("stepactiontype").Value);
            Assert.Equal(next.Id, created.GetAttributeValue<EntityReference>("truestepid").Id);
            Assert.Equal(campaign.Id, created.GetAttributeValue<EntityReference>("campaign").Id);
            // The parent's false link now points at the new step, and its true link stays empty
            // because ParentPath was false.
            Assert.Equal(created.Id, Get(organization, parent).GetAttributeValue<EntityReference>("falsestepid").Id);
            Assert.Null(Get(organization, parent).GetAttributeValue<EntityReference>("truestepid"));

            // Setting Id makes the next call update the same record instead of creating one.
            step.Id = created.Id;
            step.Name = "Wait two days";
            step.Description = "short";
            Call("CreateOrUpdateStep", organization.ServiceProvider, organization.Service, step);

            var updated = Get(organization, created);
            Assert.Equal("Wait two days", updated["name"]);
            Assert.Equal("short", updated["description"]);
            // Three step records remain: parent, next and the one created then updated. So the
            // second call added nothing.
            Assert.Equal(3, organization.Context.CreateQuery("campaignactivity").Count());
        }

        [Fact]
        public void AddCampDeletesTheListedStepsAndSetTheFirstStep()
        {
            var first = new Entity("campaignactivity", Guid.NewGuid());
            var gone = new Entity("campaignactivity", Guid.NewGuid());
            var campaign = new Entity("campaign", Guid.NewGuid());
            var organization = new FakeOrganization(campaign, first, gone);

            // The same order as the addcamp command: the listed steps are deleted first, then the
            // campaign's first step is set.
            Call("DeleteAdItem", organization.Service, new List<Guid> { gone.Id });
            Call("AddStepToItem", campaign.Id, first.Id, organization.Service);

            Assert.Equal(first.Id, organization.Context.CreateQuery("campaignactivity").Single().Id);
            Assert.Equal(first.Id, Get(organization, campaign).GetAttributeValue<EntityReference>("firststepid").Id);
        }

        [Fact]
        public void AddBulkRelinksTheStepsAndReportsAFault()
        {
            var a = new Entity("campaignactivity", Guid.NewGuid()) { ["falsestepid"] = new EntityReference("campaignactivity", Guid.NewGuid()) };
            var b = new Entity("campaignactivity", Guid.NewGuid());
            var organization = new FakeOrganization(a, b);

            // Each step's links are set from its Next. An unset side is written as empty, which
            // clears a's existing false link.
            var success = (bool)Call("UpdateSteps", organization.Service, new List<Step>
            {
                new Step { Id = a.Id, Next = new NextStep { TrueStep = b.Id } },
                new Step { Id = b.Id, Next = new NextStep { FalseStep = a.Id } }
            });

            Assert.True(success);
            Assert.Equal(b.Id, Get(organization, a).GetAttributeValue<EntityReference>("truestepid").Id);
            Assert.Null(Get(organization, a).GetAttributeValue<EntityReference>("falsestepid"));
            Assert.Equal(a.Id, Get(organization, b).GetAttributeValue<EntityReference>("falsestepid").Id);

            var missing = Guid.NewGuid();
            // A step id with no record makes the method return false instead of throwing, and
            // ErrorMessage names the id.
            success = (bool)Call("UpdateSteps", organization.Service, new List<Step> { new Step { Id = missing, Next = new NextStep() } });

            Assert.False(success);
            Assert.Contains(missing.ToString(), _handler.ErrorMessage);
        }

        [Fact]
        public void DesignAddsAPartyOnTheFirstStepForEachAccountContactAndListMember()
        {
            var campaign = new Entity("campaign", Guid.NewGuid());
            var stepId = Guid.NewGuid();
            var account = new Entity("account", Guid.NewGuid());
            var contacts = Enumerable.Range(0, 3).Select(i => new Entity("contact", Guid.NewGuid())).ToList();
            var list = new Entity("list", Guid.NewGuid());
            var members = contacts.Select(c => new Entity("listmember", Guid.NewGuid()) { ["listid"] = list.ToEntityReference(), ["entityid"] = c.ToEntityReference() });
            var organization = new FakeOrganization(new[] { campaign, account, list }.Concat(contacts).Concat(members).ToArray());
            ((XrmFakedContext)organization.Context).MaxRetrieveCount = 2;

            // Creates one party for the account on the given step. Its name combines the account's
            // name and the list info.
            Call("CreateAdItem", campaign.Id, stepId, "account", account.Id, organization.Service, "list info", "Fabrikam");
            // Returns all three members across both pages, which shows the paging loop reaches the
            // last page.
            var listMembers = (EntityCollection)Call("GetMarketingListMember", list.Id, "117520001", organization.Service);
            Call("CreateActivitiesForMarketingList", organization.Service, 2, listMembers, campaign.Id, stepId, "list info");

            var parties = organization.Context.CreateQuery("activityparty").ToList();
            // 1 account party + 3 contact parties = 4, each linked to the same step and campaign.
            Assert.Equal(4, parties.Count);
            Assert.All(parties, p => Assert.Equal(stepId, p.GetAttributeValue<EntityReference>("campaignactivity").Id));
            Assert.All(parties, p => Assert.Equal(campaign.Id, p.GetAttributeValue<EntityReference>("campaign").Id));
            Assert.Equal("Fabrikam|list info", parties.Single(p => p.Contains("accounttemplateid"))["name"]);
            Assert.Equal(contacts.Select(c => c.Id).OrderBy(g => g), parties.Where(p => p.Contains("contacttemplateid")).Select(p => p.GetAttributeValue<EntityReference>("contacttemplateid").Id).OrderBy(g => g));

            var deleted = new Entity("contact", Guid.NewGuid());
            // The Refusal callback fails only the create of the party for the contact that no
            // longer exists, and lets every other request through.
            var refusing = new FakeOrganization
            {
                Refusal = request => request is CreateRequest create && create.Target.GetAttributeValue<EntityReference>("contacttemplateid")?.Id == deleted.Id
                    ? "contact " + deleted.Id + " does not exist" : null
            };
            // The first contact's party is created, then the refused one surfaces as a plain
            // Exception whose message holds that contact's id.
            var ex = Assert.Throws<Exception>(() => Call("CreateActivitiesForMarketingList", refusing.Service, 2, new EntityCollection(new List<Entity> { contacts[0], deleted }), campaign.Id, stepId, "list info"));
            Assert.Contains(deleted.Id.ToString(), ex.Message);
        }

        [Fact]
        public void DeleteCampGivesTheCampaignsNameAndFirstStep()
        {
            var first = Guid.NewGuid();
            var campaign = new Entity("campaign", Guid.NewGuid()) { ["name"] = "Autumn", ["firststepid"] = new EntityReference("campaignactivity", first) { Name = "Start" } };

            // The campaign name, first step id and first step name are left on the handler's
            // properties instead of being returned.
            Call("GetStepNames", campaign.Id, new FakeOrganization(campaign).Service);

            Assert.Equal("Autumn", _handler.CampaignName);
            Assert.Equal(first, _handler.FirstStep);
            Assert.Equal("Start", _handler.FirstStepName);
        }

        [Fact]
        public void ReportCountsActiveAndInactiveMembersPerStep()
        {
            var campaign = new EntityReference("campaign", Guid.NewGuid());
            var day = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
            // Local function that builds an activity with activityid equal to its own id and
            // regarding the given campaign, matching how the report joins parties to steps.
            Entity Step(EntityReference regarding)
            {
                var id = Guid.NewGuid();
                return new Entity("activitypointer", id) { ["activityid"] = id, ["regardingobjectid"] = regarding };
            }
            // The creation time counts back daysBefore days from a fixed day, so one party is
            // older than the rest.
            Entity Party(Entity step, bool deleted, int daysBefore = 0) => new Entity("activityparty", Guid.NewGuid())
            {
                ["activityid"] = new EntityReference("activitypointer", step.Id),
                ["ispartydeleted"] = deleted,
                ["partyid"] = new EntityReference("contact", Guid.NewGuid()),
                ["overriddencreatedon"] = day.AddDays(-daysBefore)
            };
            var first = Step(campaign);
            var second = Step(campaign);
            var other = Step(new EntityReference("campaign", Guid.NewGuid()));
            var organization = new FakeOrganization(first, second, other,
                Party(first, true), Party(first, true, 1), Party(first, false), Party(second, false), Party(other, true));

            // Report rows are keyed by step id and cover only the steps regarding this campaign.
            var report = (Dictionary<Guid, StepReport>)Call("GetReportData", campaign.Id, organization.Service);

            Assert.Equal(2, report.Count);
            // Parties flagged ispartydeleted count as active and the rest as inactive. The first
            // step has two flagged and one not, giving 2 and 1.
            Assert.Equal(2, report[first.Id].ActiveUsers);
            Assert.Equal(1, report[first.Id].InactiveUsers);
            Assert.Equal(0, report[second.Id].ActiveUsers);
            Assert.Equal(1, report[second.Id].InactiveUsers);
        }

        [Fact]
        public void MakeBitlyShortensThroughBitlyWithTheBitlyUsersKey()
        {
            // The stub accepts only this key. Disposing it at the end of the using block shuts it
            // down.
            using (var bitly = new BitlyServer("R_key"))
            {
                // Points the shortening call at the stub. The variable is process-wide and stays
                // set after the test.
                Environment.SetEnvironmentVariable("POMA_BITLY_API_ADDRESS", bitly.Address);
                var organization = new FakeOrganization();

                // No user holds the key yet, so shortening yields an empty URL instead of an
                // error.
                Call("CreateBitlyAndOutput", organization.Service, "http://contoso.com/spring");
                Assert.Equal("", _handler.BitlyUrl);

                // The key is read from a systemuser with this first name, from its passwordhash
                // column.
                var user = new Entity("systemuser") { ["firstname"] = "bitly.api", ["passwordhash"] = "R_key" };
                user.Id = organization.Service.Create(user);
                Call("CreateBitlyAndOutput", organization.Service, "http://contoso.com/spring");
                var first = _handler.BitlyUrl;
                Call("CreateBitlyAndOutput", organization.Service, "http://contoso.com/spring");
                Assert.StartsWith(bitly.Address + "/", first);
                // The same long URL gives the same short URL again, and a different one gives a
                // different result.
                Assert.Equal(first, _handler.BitlyUrl);
                Call("CreateBitlyAndOutput", organization.Service, "http://contoso.com/autumn");
                Assert.NotEqual(first, _handler.BitlyUrl);

                // A key the stub rejects also ends in an empty URL, not an exception.
                organization.Service.Update(new Entity("systemuser", user.Id) { ["passwordhash"] = "wrong" });
                Call("CreateBitlyAndOutput", organization.Service, "http://contoso.com/spring");
                Assert.Equal("", _handler.BitlyUrl);
            }
        }
    }
}
