/*
 * Tests the workflow activities and the actions they run, with the types reached through the
 * workflow assembly's extern alias. The first tests show that Wait, Action and Check all stop at
 * the licence check when no confirmed registration is stored. The rest build each action or model
 * from the same data strings a campaign step stores, using Model, and call Execute or
 * CalculateTimeout directly. Afterwards they read the records the action created or changed from
 * the FakeOrganization. The constructor gives each test a contact with a first name and mobile
 * number, owned by _user.
 */
extern alias workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using PowerMarketingAutomation.Host;
using Xunit;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions;
using Common = workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers.Common;
using Activities = workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow;

namespace PowerMarketingAutomation.Tests
{
    /// <summary>
    /// The activities stop at the licence check from their start; each action is tried behind it,
    /// built from its data string as Action builds it.
    /// </summary>
    public class WorkflowActionTests
    {
        private readonly Entity _user = new Entity("systemuser", Guid.NewGuid());
        /// <summary>
        /// xUnit builds a new class instance per test, so a test can change _contact's owner or
        /// fields without affecting the others.
        /// </summary>
        private readonly Entity _contact;

        public WorkflowActionTests()
        {
            _contact = new Entity("contact", Guid.NewGuid()) { ["firstname"] = "Ada", ["mobilephone"] = "+1 (555) 010-9999", ["ownerid"] = _user.ToEntityReference() };
        }

        /// <summary>
        /// Step data is a quoted action name followed directly by the JSON. The second quote,
        /// searched for from index 2, ends the name. For {"PowerWait"{} that quote is at index 11,
        /// so the prefix has 12 characters and "{}" is deserialised.
        /// </summary>
        internal static T Model<T>(string data)
        {
            var prefix = data.Substring(0, data.IndexOf('"', 2) + 1);
            return Common.DeserializeJson<T>(data.Substring(prefix.Length));
        }

        private static List<Entity> All(FakeOrganization organization, string entityName)
        {
            return organization.Context.CreateQuery(entityName).ToList();
        }

        [Theory]
        [InlineData(typeof(Activities.Wait))]
        [InlineData(typeof(Activities.Action))]
        [InlineData(typeof(Activities.Check))]
        public void EachActivityStopsAtTheLicenceCheck(Type activity)
        {
            var organization = new FakeOrganization(_contact);

            // Every activity is given the same data and contact. None of them gets past the
            // licence check, whatever the data says.
            var outputs = organization.InvokeActivity((System.Activities.CodeActivity)Activator.CreateInstance(activity), new Dictionary<string, object>
            {
                ["Data"] = "{\"PowerEmailSend\"{\"Subject\":\"Hi\",\"Body\":\"Hello\",\"TrackEmail\":true}",
                ["Contact"] = _contact.ToEntityReference()
            });

            Assert.Equal("License Validation Messages: The License Validation Key has not been verified yet.", outputs["Message"]);
            // The Result output is never set when validation fails, and no email is created.
            Assert.False(outputs.ContainsKey("Result"));
            Assert.Empty(All(organization, "email"));
        }

        [Fact]
        public void AStoredKeyThatDoesNotVerifyStopsTheActivity()
        {
            // A stored confirmation value that does not verify is handled like having no key at
            // all.
            var key = new Entity("yas_configuration", Guid.NewGuid()) { ["yas_name"] = "CurrentRegistrationConfirmation", ["yas_value"] = "bm90IGEga2V5" };
            var organization = new FakeOrganization(key);
            organization.DeclareColumns(key);

            var outputs = organization.InvokeActivity(new Activities.Wait(), new Dictionary<string, object> { ["Data"] = "{\"PowerWait\"{}" });

            Assert.Equal("License Validation Messages: The License Validation Key has not been verified yet.", outputs["Message"]);
            Assert.False(outputs.ContainsKey("Result"));
        }

        [Fact]
        public void WaitTimeoutLiesThatFarAheadAndRefusesAnUnknownUnit()
        {
            // The timeout is computed before the bounds, because arguments are evaluated left to
            // right. So the margin below the upper bound only has to allow for the time that
            // passes in between.
            Assert.InRange(Model<workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait.Timeout>("{\"PowerWait\"{\"IsTimeTypeRelative\":true,\"Number\":30,\"Unit\":\"Minutes\"}").CalculateTimeout(),
                DateTime.Now.AddMinutes(29.9), DateTime.Now.AddMinutes(30));
            // Unit names are matched without regard to case: "Minutes", "hours" and "Days" all
            // work.
            Assert.InRange(Model<workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait.Timeout>("{\"PowerWait\"{\"IsTimeTypeRelative\":true,\"Number\":2,\"Unit\":\"hours\"}").CalculateTimeout(),
                DateTime.Now.AddHours(1.99), DateTime.Now.AddHours(2));
            Assert.InRange(Model<workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait.Timeout>("{\"PowerWait\"{\"IsTimeTypeRelative\":true,\"Number\":3,\"Unit\":\"Days\"}").CalculateTimeout(),
                DateTime.Now.AddDays(2.99), DateTime.Now.AddDays(3));
            // An unsupported unit throws when the timeout is calculated, not when the data is
            // deserialised.
            var ex = Assert.Throws<InvalidOperationException>(() => Model<workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait.Timeout>("{\"PowerWait\"{\"IsTimeTypeRelative\":true,\"Number\":3,\"Unit\":\"weeks\"}").CalculateTimeout());
            Assert.Contains("use minutes, hours or days", ex.Message);
        }

        [Fact]
        public void SendEmailSendsFromTheOwnerToTheContactWithItsSlugsReplaced()
        {
            _contact["gendercode"] = new OptionSetValue(2);
            var organization = new FakeOrganization(_contact, _user);
            // Picklist metadata is needed so a slug on gendercode is replaced with the option's
            // label instead of its number.
            var gender = new PicklistAttributeMetadata { LogicalName = "gendercode", OptionSet = new OptionSetMetadata { Options = { new OptionMetadata(new Label(new LocalizedLabel("Female", 1033), new LocalizedLabel[0]), 2) } } };
            var contact = new EntityMetadata { LogicalName = "contact" };
            contact.SetAttributeCollection(new AttributeMetadata[] { gender });
            organization.Context.InitializeMetadata(contact);

            // A slug is a field name inside [% %]. The body uses "GenderCode" in mixed case, so
            // the field lookup must ignore case.
            var result = Model<SendEmail>("{\"PowerEmailSend\"{\"Subject\":\"Hi\",\"Body\":\"Hello [%firstname%] ([%GenderCode%])\",\"TrackEmail\":true}").Execute(organization.Service, _contact.ToEntityReference());

            Assert.True(result);
            var email = All(organization, "email").Single();
            Assert.Equal("Hello Ada (Female)", email["description"]);
            Assert.Equal(true, email["pops_campaignemailsent"]);
            // The email is sent from the contact's owner to the contact, and it is regarding the
            // contact.
            Assert.Equal(_user.Id, email.GetAttributeValue<EntityCollection>("from").Entities[0].GetAttributeValue<EntityReference>("partyid").Id);
            Assert.Equal(_contact.Id, email.GetAttributeValue<EntityCollection>("to").Entities[0].GetAttributeValue<EntityReference>("partyid").Id);
            Assert.Equal(_contact.Id, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);

            _contact["ownerid"] = new EntityReference("team", Guid.NewGuid());
            var team = new FakeOrganization(_contact);
            var toTeam = Model<SendEmail>("{\"PowerEmailSend\"{\"Subject\":\"Hi\",\"Body\":\"Hello\",\"TrackEmail\":false}");
            // With a team as owner, the action still returns true but sets Message and creates no
            // email.
            Assert.True(toTeam.Execute(team.Service, _contact.ToEntityReference()));
            Assert.Equal("You cannot send e-mail to a team", toTeam.Message);
            Assert.Empty(All(team, "email"));
        }

        [Fact]
        public void SendSmsLogsAClosedPhoneCallToTheCleanedNumber()
        {
            var organization = new FakeOrganization(_contact);

            Assert.True(Model<SendSMS>("{\"PowerSMSSend\"{\"Message\":\"Hi [%firstname%]\"}").Execute(organization.Service, _contact.ToEntityReference()));

            var call = All(organization, "phonecall").Single();
            // The number is reduced to a plus sign and digits, so spaces, brackets and dashes are
            // dropped.
            Assert.Equal("+15550109999", call["phonenumber"]);
            Assert.Equal("Hi Ada", call["subject"]);
            // The phone call is saved already closed, with these state and status values.
            Assert.Equal(1, call.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, call.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void CreateNewTaskAndPhoneCallGoToTheOwnerWithTheirPriority()
        {
            var organization = new FakeOrganization(_contact);

            Assert.True(Model<CreateNewTask>("{\"PowerCreateTaskAction\"{\"Subject\":\"Call Ada\",\"Description\":\"About [%firstname%]\",\"Priority\":\"High\"}").Execute(organization.Service, _contact.ToEntityReference()));
            Assert.True(Model<CreateNewPhoneCall>("{\"PowerCreatePhoneCallAction\"{\"Subject\":\"Ring Ada\",\"Priority\":\"Low\"}").Execute(organization.Service, _contact.ToEntityReference()));

            var task = All(organization, "task").Single();
            Assert.Equal("About Ada", task["description"]);
            // The test expects "High" to be stored as priority 2, and "Low" on the phone call
            // below as 0. Both records are owned by the contact's owner.
            Assert.Equal(2, task.GetAttributeValue<OptionSetValue>("prioritycode").Value);
            Assert.Equal(_user.Id, task.GetAttributeValue<EntityReference>("ownerid").Id);
            var call = All(organization, "phonecall").Single();
            Assert.Equal(0, call.GetAttributeValue<OptionSetValue>("prioritycode").Value);
            Assert.Equal(_user.Id, call.GetAttributeValue<EntityReference>("ownerid").Id);
            // An empty subject throws ArgumentNullException before anything is created.
            Assert.Throws<ArgumentNullException>(() => Model<CreateNewTask>("{\"PowerCreateTaskAction\"{\"Subject\":\"\"}").Execute(organization.Service, _contact.ToEntityReference()));
        }

        [Fact]
        public void AddToMarketingListAddsToAStaticListOnly()
        {
            var staticList = new Entity("list", Guid.NewGuid()) { ["createdfromcode"] = new OptionSetValue(2) };
            var dynamicList = new Entity("list", Guid.NewGuid()) { ["createdfromcode"] = new OptionSetValue(2), ["powerdynamicvisibility"] = true };
            var organization = new FakeOrganization(_contact, staticList, dynamicList);

            Assert.True(Model<AddToMarketingList>("{\"PowerAddToMarketingListAction\"{\"Guid\":\"" + staticList.Id + "\"}").Execute(organization.Service, _contact.ToEntityReference()));
            // A list with powerdynamicvisibility set is refused with false, so only the static
            // list gains a member.
            Assert.False(Model<AddToMarketingList>("{\"PowerAddToMarketingListAction\"{\"Guid\":\"" + dynamicList.Id + "\"}").Execute(organization.Service, _contact.ToEntityReference()));

            var member = All(organization, "listmember").Single();
            Assert.Equal(staticList.Id, member.GetAttributeValue<EntityReference>("listid").Id);
            Assert.Equal(_contact.Id, member.GetAttributeValue<EntityReference>("entityid").Id);
        }

        [Fact]
        public void RemoveFromMarketingListRemovesOnlyAMemberUnlessMassRemovalIsOff()
        {
            var list = new Entity("list", Guid.NewGuid());
            var locked = new Entity("list", Guid.NewGuid()) { ["donotmassrem"] = true };
            Entity Member(Entity of) => new Entity("listmember", Guid.NewGuid()) { ["listid"] = of.ToEntityReference(), ["entityid"] = _contact.ToEntityReference() };
            var organization = new FakeOrganization(_contact, list, locked, Member(list), Member(locked));
            var action = "{\"PowerRemoveFromMarketingListAction\"{\"Guid\":\"{0}\"}";

            // A list flagged donotmassrem refuses removal, and its member stays.
            Assert.False(Model<RemoveFromMarketingList>(action.Replace("{0}", locked.Id.ToString())).Execute(organization.Service, _contact.ToEntityReference()));
            Assert.True(Model<RemoveFromMarketingList>(action.Replace("{0}", list.Id.ToString())).Execute(organization.Service, _contact.ToEntityReference()));
            // Removing the same member again returns false, because no member is left on that
            // list.
            Assert.False(Model<RemoveFromMarketingList>(action.Replace("{0}", list.Id.ToString())).Execute(organization.Service, _contact.ToEntityReference()));

            Assert.Equal(locked.Id, All(organization, "listmember").Single().GetAttributeValue<EntityReference>("listid").Id);
        }

        [Fact]
        public void RunWorkflowRunsAWorkflowForTheContactsEntityTypeOnly()
        {
            var forContacts = new Entity("workflow", Guid.NewGuid()) { ["primaryentity"] = "contact" };
            var forLeads = new Entity("workflow", Guid.NewGuid()) { ["primaryentity"] = "lead" };
            var organization = new FakeOrganization(_contact, forContacts, forLeads);

            Assert.True(Model<RunWorkflow>("{\"PowerWorkflowAction\"{\"WorkflowId\":\"" + forContacts.Id + "\"}").Execute(organization.Service, _contact.ToEntityReference()));
            // A workflow whose primary entity differs from the contact's type is refused with an
            // exception, so only one job is queued.
            var ex = Assert.Throws<InvalidOperationException>(() => Model<RunWorkflow>("{\"PowerWorkflowAction\"{\"WorkflowId\":\"" + forLeads.Id + "\"}").Execute(organization.Service, _contact.ToEntityReference()));
            Assert.Contains("Entity GUID undefined!", ex.Message);

            var run = All(organization, "asyncoperation").Single();
            Assert.Equal(forContacts.Id, run.GetAttributeValue<EntityReference>("workflowactivationid").Id);
            // The queued asyncoperation stores the contact's id directly in entityid, not as a
            // reference.
            Assert.Equal(_contact.Id, run["entityid"]);
        }

        [Theory]
        [InlineData("contact")]
        [InlineData("lead")]
        public void SendPowerShareBundleCreatesTheBundleWithItsAttachments(string entityName)
        {
            var regarding = new EntityReference(entityName, Guid.NewGuid());
            var organization = new FakeOrganization();
            // The one-to-many relationship is registered so attachments can be linked to the
            // bundle when they are created.
            organization.Context.AddRelationship("pops_pops_powersharebundle_pops_powershareatta", new XrmFakedRelationship
            {
                RelationshipType = XrmFakedRelationship.FakeRelationshipType.OneToMany,
                Entity1LogicalName = "pops_powersharebundle", Entity1Attribute = "pops_powersharebundleid",
                Entity2LogicalName = "pops_powershareattachment", Entity2Attribute = "pops_powersharebundleid"
            });
            var document = Guid.NewGuid();

            Assert.True(Model<SendPowerShareBundle>("{\"PowerShareSend\"{\"BundleName\":\"Brochures\",\"Title\":\"Spring\",\"EmailSubject\":\"For you\",\"HeaderColor\":\"Red\",\"NotifyMe\":true,"
                + "\"ExpiresOn\":\"\\/Date(1924992000000)\\/\",\"FileAttachments\":[{\"pops_DocumentGUID\":\"" + document + "\",\"pops_name\":\"price list.pdf\",\"pops_openedcount\":0}]}")
                .Execute(organization.Service, regarding));

            var bundle = All(organization, "pops_powersharebundle").Single();
            Assert.Equal("Brochures", bundle["pops_name"]);
            Assert.Equal("Spring", bundle["pops_cloudtitle"]);
            Assert.Equal("For you", bundle["pops_subject"]);
            // The test expects the header colour to be saved empty although the data gives one.
            Assert.Equal("", bundle["pops_headercolor"]);
            Assert.Equal(true, bundle["pops_notifyme"]);
            Assert.Equal(new DateTime(2031, 1, 1), ((DateTime)bundle["pops_scheduledend"]).Date);
            // The bundle's lookup to the member is named after its entity type, either
            // pops_contactid or pops_leadid.
            Assert.Equal(regarding.Id, bundle.GetAttributeValue<EntityReference>("pops_" + entityName + "id").Id);
            var attachment = All(organization, "pops_powershareattachment").Single();
            Assert.Equal("price list.pdf", attachment["pops_name"]);
            Assert.Equal(document.ToString(), attachment["pops_documentguid"]);
            Assert.Equal(bundle.Id, attachment.GetAttributeValue<EntityReference>("pops_powersharebundleid").Id);
            // A bundle name made only of whitespace throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Model<SendPowerShareBundle>("{\"PowerShareSend\"{\"BundleName\":\" \"}").Execute(organization.Service, regarding));
        }

        [Fact]
        public void AddOrSubtractScoreChangesTheScore()
        {
            _contact["powerleadscoringscore"] = 10;
            var organization = new FakeOrganization(_contact);

            Assert.True(Model<AddOrSubtractScore>("{\"PowerForScoreAction\"{\"Operator\":\"Add\",\"Value\":5}").Execute(organization.Service, _contact.ToEntityReference()));
            Assert.True(Model<AddOrSubtractScore>("{\"PowerForScoreAction\"{\"Operator\":\"Subtract\",\"Value\":2}").Execute(organization.Service, _contact.ToEntityReference()));

            // Starting at 10, adding 5 and subtracting 2 leaves 13.
            Assert.Equal(13, organization.Service.Retrieve("contact", _contact.Id, new ColumnSet("powerleadscoringscore"))["powerleadscoringscore"]);
        }

        [Fact]
        public void NotifyOwningTeamMailsTheTeamButNotAUser()
        {
            var toUser = Model<NotifyOwningUserOrTeam>("{\"PowerNotifyOwningUserOrTeam\"{\"Subject\":\"New lead\",\"Body\":\"[%firstname%] is in\",\"TrackEmail\":true}");
            var withUser = new FakeOrganization(_contact);
            // A contact owned by a user gets no notification: the action returns true, sets
            // Message and sends no email.
            Assert.True(toUser.Execute(withUser.Service, _contact.ToEntityReference()));
            Assert.Equal("Can not send notification when owner is user.", toUser.Message);
            Assert.Empty(All(withUser, "email"));

            var team = new EntityReference("team", Guid.NewGuid());
            _contact["ownerid"] = team;
            var organization = new FakeOrganization(_contact);
            Assert.True(Model<NotifyOwningUserOrTeam>("{\"PowerNotifyOwningUserOrTeam\"{\"Subject\":\"New lead\",\"Body\":\"[%firstname%] is in\",\"TrackEmail\":true}").Execute(organization.Service, _contact.ToEntityReference()));

            var email = All(organization, "email").Single();
            Assert.Equal("Ada is in", email["description"]);
            Assert.Equal(team.Id, email.GetAttributeValue<EntityCollection>("to").Entities[0].GetAttributeValue<EntityReference>("partyid").Id);
            // The recipient is an activityparty that points at the team.
            Assert.Equal("activityparty", email.GetAttributeValue<EntityCollection>("to").Entities[0].LogicalName);
        }

        [Fact]
        public void AssignOwnerAssignsTheContact()
        {
            var newOwner = new Entity("systemuser", Guid.NewGuid());
            var organization = new FakeOrganization(_contact, _user, newOwner);

            Assert.True(Model<AssignOwner>("{\"PowerAssignOwnerAction\"{\"OwnerGuid\":\"" + newOwner.Id + "\",\"OwnerType\":\"systemuser\"}").Execute(organization.Service, _contact.ToEntityReference()));

            Assert.Equal(newOwner.Id, organization.Service.Retrieve("contact", _contact.Id, new ColumnSet("ownerid")).GetAttributeValue<EntityReference>("ownerid").Id);
            // Without OwnerType the action throws ArgumentNullException instead of assigning.
            Assert.Throws<ArgumentNullException>(() => Model<AssignOwner>("{\"PowerAssignOwnerAction\"{\"OwnerGuid\":\"" + newOwner.Id + "\"}").Execute(organization.Service, _contact.ToEntityReference()));
        }

        [Theory]
        [InlineData("contact", "contactid")]
        [InlineData("lead", "leadid")]
        public void JumpToCampaignQueuesTheMemberOnTheCampaignsStep(string entityName, string attribute)
        {
            var regarding = new EntityReference(entityName, Guid.NewGuid());
            var campaign = Guid.NewGuid();
            var step = Guid.NewGuid();
            var organization = new FakeOrganization();

            Assert.True(Model<JumpToCampaign>("{\"PowerJumpToCampaignAction\"{\"CampaignId\":\"" + campaign + "\",\"StepId\":\"" + step + "\"}").Execute(organization.Service, regarding));

            // One bulkoperation is created, with the member in contactid or leadid depending on
            // its type. The step id is stored in the systemjob lookup.
            var job = All(organization, "bulkoperation").Single();
            Assert.Equal(regarding.Id, job.GetAttributeValue<EntityReference>(attribute).Id);
            Assert.Equal(campaign, job.GetAttributeValue<EntityReference>("campaign").Id);
            Assert.Equal(step, job.GetAttributeValue<EntityReference>("systemjob").Id);
        }
    }
}
