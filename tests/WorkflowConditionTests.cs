/*
 * Checks workflow conditions that are each built from a data string through
 * WorkflowActionTests.Model and then evaluated against a FakeOrganization service for a regarding
 * record. Conditions supplies one row per case: the condition type's name, a factory for the
 * condition, the regarding reference, a set of records that should satisfy it, and a near-miss set
 * that differs in one column or one record. The theory builds a fresh condition for each of the
 * two evaluations, expecting true on the match and false on the near miss. Two facts cover a
 * shifted process time zone and the errors thrown for invalid settings.
 */
extern alias workflow;
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using PowerMarketingAutomation.Host;
using Xunit;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions;

// A test below moves the process's time zone: no other test runs beside it
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerMarketingAutomation.Tests
{
    /// <summary>
    /// Conditions built from their data string as Check builds them, evaluated on an organization that knows the
    /// types of the columns that their fetches read
    /// </summary>
    public class WorkflowConditionTests
    {
        /// <summary>
        /// Contact is the default regarding record, and OtherContact is swapped in by near misses
        /// to show that records of another contact are not counted.
        /// </summary>
        private static readonly EntityReference Contact = new EntityReference("contact", Guid.NewGuid());
        private static readonly EntityReference OtherContact = new EntityReference("contact", Guid.NewGuid());
        /// <summary>
        /// These times are fixed once, when the class is initialized. Recent (1 hour ago) falls
        /// inside the 2-day and 4-hour windows, and Old (5 days ago) falls outside them.
        /// </summary>
        private static readonly DateTime Recent = DateTime.UtcNow.AddHours(-1);
        private static readonly DateTime Old = DateTime.UtcNow.AddDays(-5);
        /// <summary>
        /// JustNow (1 minute ago) falls inside a 30-minute window, while HalfAnHourAgo (31 minutes
        /// ago) lies one minute outside it. If the run is slow, time keeps passing after these are
        /// set, which only pushes the near miss further out and leaves the match 29 minutes of
        /// margin.
        /// </summary>
        private static readonly DateTime JustNow = DateTime.UtcNow.AddMinutes(-1);
        private static readonly DateTime HalfAnHourAgo = DateTime.UtcNow.AddMinutes(-31);

        /// <summary>
        /// Each object array is laid out in the order of the theory's parameters, as produced by
        /// Case. Base records are reused across cases, and With makes the altered copies.
        /// </summary>
        public static IEnumerable<object[]> Conditions()
        {
            var email = new Entity("email", Guid.NewGuid())
            {
                ["subject"] = "Spring offer", ["createdon"] = Recent, ["regardingobjectid"] = Contact, ["poma_emailopencount"] = 1,
                ["activityid"] = null, ["from"] = null, ["to"] = null
            };
            // A "like" on "Spring" matches the subject "Spring offer". The near miss keeps
            // everything the same but sets the open count to 0.
            yield return Case<PowerEmailOpen>("{\"PowerEmailOpenCheck\"{\"Subject\":\"Spring\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { email }, new[] { With(email, "poma_emailopencount", 0) });
            // The same email, but with an "eq" subject test. The near miss sets createdon to Old,
            // which is 5 days against a 2-day window.
            yield return Case<PowerEmailSent>("{\"PowerEmailSentCheck\"{\"Subject\":\"Spring offer\",\"Operator\":\"eq\",\"SentInTheLast\":2,\"Unit\":\"days\"}",
                new[] { email }, new[] { With(email, "createdon", Old) });

            var linkClick = new Entity("powerma_emaillinkclick", Guid.NewGuid())
            {
                ["powerma_sourceurl"] = "http://contoso.com/spring", ["createdon"] = Recent, ["powerma_regardingcontactid"] = Contact,
                ["powerma_emailaddress"] = null, ["powerma_regardingemailid"] = null
            };
            // The source URL test is a substring of the stored URL. The near miss only moves the
            // click to OtherContact.
            yield return Case<PowerEmailURLClick>("{\"PowerEmailURLClickCheck\"{\"SourceUrl\":\"contoso.com/spring\",\"Operator\":\"like\",\"ClickedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { linkClick }, new[] { With(linkClick, "powerma_regardingcontactid", OtherContact) });

            var mailChimpOpen = new Entity("powerma_mailchimpmessageclick", Guid.NewGuid())
            {
                ["powerma_regardingemailname"] = "Spring offer", ["createdon"] = Recent, ["powerma_regardingcontactid"] = Contact
            };
            yield return Case<PowerMailChimpOpen>("{\"PowerMailChimpOpenCheck\"{\"Subject\":\"Spring\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { mailChimpOpen }, new[] { With(mailChimpOpen, "createdon", Old) });

            var mailChimpClick = new Entity("powerma_mailchimpclick", Guid.NewGuid())
            {
                ["powerma_url"] = "http://contoso.com/spring", ["createdon"] = Recent, ["powerma_regardingcontactid"] = Contact, ["powerma_regardingcampaign"] = null
            };
            // The near miss changes the URL so that "spring" no longer appears in it.
            yield return Case<PowerMailChimpURLClick>("{\"PowerMailChimpURLClickCheck\"{\"SourceUrl\":\"spring\",\"Operator\":\"like\",\"ClickedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { mailChimpClick }, new[] { With(mailChimpClick, "powerma_url", "http://contoso.com/autumn") });

            var score = new Entity("mktsolver_contact", Guid.NewGuid()) { ["regardingobjectidtype"] = "contact", ["regardingobjectid"] = Contact, ["score"] = 70 };
            // A score of 70 passes "gt 50", while a score of 40 does not.
            yield return Case<PowerScoreCheck>("{\"PowerForScoreCheck\"{\"Operator\":\"gt\",\"Score\":50}",
                new[] { score }, new[] { With(score, "score", 40) });

            var form = new Entity("mara_powerform", Guid.NewGuid()) { ["mara_name"] = "Sign up form" };
            var formSubmitted = new Entity("mara_powerformsubmitted", Guid.NewGuid()) { ["createdon"] = Recent, ["mara_contact"] = Contact, ["mara_powerform"] = form.ToEntityReference() };
            // Both sets include the form record, so the submission can resolve the form name
            // through the mara_powerform reference. Only the contact differs between them.
            yield return Case<PowerWebFormSubmit>("{\"PowerWebFormSubmitCheck\"{\"WebFormName\":\"Sign up\",\"Operator\":\"like\",\"SubmittedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { formSubmitted, form }, new[] { With(formSubmitted, "mara_contact", OtherContact), form });
            // The same form case, narrowed to a 30-minute window, so the match uses JustNow and
            // the near miss uses HalfAnHourAgo.
            yield return Case<PowerWebFormSubmit>("{\"PowerWebFormSubmitCheck\"{\"WebFormName\":\"Sign up\",\"Operator\":\"like\",\"SubmittedInTheLast\":30,\"Unit\":\"minutes\"}",
                new[] { With(formSubmitted, "createdon", JustNow), form }, new[] { With(formSubmitted, "createdon", HalfAnHourAgo), form });

            var survey = new Entity("mara_survey", Guid.NewGuid()) { ["mara_name"] = "Feedback" };
            var surveySubmitted = new Entity("mara_surveysubmitted", Guid.NewGuid()) { ["createdon"] = JustNow, ["mara_contact"] = Contact, ["mara_survey"] = survey.ToEntityReference() };
            yield return Case<PowerSurveySubmit>("{\"PowerSurveySubmitCheck\"{\"SurveyName\":\"Feedback\",\"Operator\":\"eq\",\"SubmittedInTheLast\":30,\"Unit\":\"minutes\"}",
                new[] { surveySubmitted, survey }, new[] { With(surveySubmitted, "createdon", HalfAnHourAgo), survey });

            var sms = new Entity("mara_sentsms", Guid.NewGuid()) { ["mara_name"] = "Reply", ["createdon"] = JustNow, ["mara_contact"] = Contact, ["mara_sentdatetime"] = JustNow };
            // The unit spellings vary across cases ("Minutes", "Days", "hour"), so mixed case is
            // exercised alongside lower case.
            yield return Case<PowerSMSMessageReceived>("{\"PowerSMSMessageReceivedCheck\"{\"ReceivedInTheLast\":30,\"Unit\":\"Minutes\"}",
                new[] { sms }, new[] { With(sms, "createdon", HalfAnHourAgo) });

            var connection = new Entity("mara_powerformconnection", Guid.NewGuid());
            // The shared identifier is set to form.Id, and these cases pass
            // form.ToEntityReference() as the regarding record instead of Contact. The connection
            // record is supplied alongside the attachment in every set.
            var attachment = new Entity("mara_sharedattachment", Guid.NewGuid())
            {
                ["createdon"] = Recent, ["mara_shareduniqueidentifier"] = form.Id, ["mara_attachmentname"] = "brochure.pdf",
                ["mara_contactopenedat"] = Recent, ["mara_sharedattachmentconnectionid"] = connection.ToEntityReference()
            };
            // The near miss keeps the attachment but clears mara_contactopenedat to null.
            yield return Case<PowerShareAttachmentOpen>("{\"PowerShareAttachmentOpenCheck\"{\"AttachmentName\":\"brochure\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}",
                new[] { attachment, connection }, new[] { With(attachment, "mara_contactopenedat", null), connection }, form.ToEntityReference());
            yield return Case<PowerShareAttachmentOpen>("{\"PowerShareAttachmentOpenCheck\"{\"AttachmentName\":\"brochure\",\"Operator\":\"like\",\"OpenedInTheLast\":30,\"Unit\":\"Minutes\"}",
                new[] { With(attachment, "createdon", JustNow), connection }, new[] { With(attachment, "createdon", HalfAnHourAgo), connection }, form.ToEntityReference());
            // A "not like" on "price" passes for "brochure.pdf" and fails once the name becomes
            // "price list.pdf".
            yield return Case<PowerShareAttachmentOpen>("{\"PowerShareAttachmentOpenCheck\"{\"AttachmentName\":\"price\",\"Operator\":\"not like\",\"OpenedInTheLast\":2,\"Unit\":\"Days\"}",
                new[] { attachment, connection }, new[] { With(attachment, "mara_attachmentname", "price list.pdf"), connection }, form.ToEntityReference());

            var visit = new Entity("powerwebtrafficvisit", Guid.NewGuid()) { ["powerwebtrafficvisitpagename"] = "home page", ["createdon"] = Recent };
            // The visitor links the visit and the contact through raw Guid values rather than
            // EntityReference values.
            var visitor = new Entity("powerwebtrafficvisit_contact", Guid.NewGuid()) { ["powerwebtrafficvisitid"] = visit.Id, ["powerwebtrafficvisit_contactid"] = Contact.Id };
            // One near miss points the visitor at OtherContact.Id. The next case instead ages the
            // visit to Old, which is 5 days against 4 hours.
            yield return Case<PowerWebTrafficVisit>("{\"PowerWebTrafficVisitCheck\"{\"PageName\":\"home\",\"Operator\":\"like\",\"VisitedInTheLast\":4,\"Unit\":\"hour\"}",
                new[] { visitor, visit }, new[] { With(visitor, "powerwebtrafficvisit_contactid", OtherContact.Id), visit });
            yield return Case<PowerWebTrafficVisit>("{\"PowerWebTrafficVisitCheck\"{\"PageName\":\"home\",\"Operator\":\"like\",\"VisitedInTheLast\":4,\"Unit\":\"hour\"}",
                new[] { visitor, visit }, new[] { visitor, With(visit, "createdon", Old) });

            // The registrations Guid is shared by the registrant and the event. The registrant's
            // own id is Contact.Id, so the regarding contact is tied to the registrant through
            // that id.
            var registrations = Guid.NewGuid();
            var registrant = new Entity("powerzapbasedregistrant", Contact.Id) { ["new_zapevent_contactsid"] = registrations };
            var expo = new Entity("powerzapbasedevent", Guid.NewGuid()) { ["new_zapevent_contactsid"] = registrations, ["powerzapbasedeventname"] = "Spring Expo" };
            // The near miss uses a registrant whose id is OtherContact.Id but who has the same
            // registrations Guid.
            yield return Case<PowerZapEventRegistered>("{\"PowerZapEventRegisteredCheck\"{\"EventName\":\"Expo\",\"Operator\":\"like\"}",
                new[] { registrant, expo }, new[] { new Entity("powerzapbasedregistrant", OtherContact.Id) { ["new_zapevent_contactsid"] = registrations }, expo });
            yield return Case<PowerZapEventRegistered>("{\"PowerZapEventRegisteredCheck\"{\"EventName\":\"Expo\",\"Operator\":\"like\"}",
                new[] { registrant, expo }, new[] { registrant, With(expo, "powerzapbasedeventname", "Autumn Fair") });
        }

        /// <summary>
        /// Returns a new entity with the same name, id and columns, then sets or replaces one
        /// column. The original record is left unchanged, so it can serve other cases. A null value
        /// keeps the column present with a null value.
        /// </summary>
        private static Entity With(Entity record, string column, object value)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            copy.Attributes.AddRange(record.Attributes);
            copy[column] = value;
            return copy;
        }

        /// <summary>
        /// The condition is wrapped in a factory so that each evaluation gets its own instance.
        /// When no regarding reference is given, it defaults to Contact. The type name labels the
        /// assertion messages.
        /// </summary>
        private static object[] Case<T>(string data, Entity[] match, Entity[] nearMiss, EntityReference regarding = null) where T : BaseCondition
        {
            return new object[] { typeof(T).Name, (Func<BaseCondition>)(() => WorkflowActionTests.Model<T>(data)), regarding ?? Contact, match, nearMiss };
        }

        /// <summary>
        /// DeclareColumns receives the same records the organization holds.
        /// </summary>
        private static IOrganizationService Organization(Entity[] records)
        {
            var organization = new FakeOrganization(records);
            organization.DeclareColumns(records);
            return organization.Service;
        }

        [Theory]
        [MemberData(nameof(Conditions))]
        public void IsTrueForAMatchingRecordAndFalseForANearMiss(string condition, Func<BaseCondition> build, EntityReference regarding, Entity[] match, Entity[] nearMiss)
        {
            Assert.True(build().Evaluate(Organization(match), regarding), condition + " with a matching record");
            Assert.False(build().Evaluate(Organization(nearMiss), regarding), condition + " with a near miss");
        }

        [Fact]
        public void PowerEmailOpenCountsItsWindowBackFromNowInAnyTimeZone()
        {
            var email = new Entity("email", Guid.NewGuid()) { ["subject"] = "Spring offer", ["createdon"] = JustNow, ["regardingobjectid"] = Contact, ["poma_emailopencount"] = 1 };
            var zone = Environment.GetEnvironmentVariable("TZ");
            // The runtime takes the local zone from TZ, and clearing the cached zone data makes
            // TimeZoneInfo.Local pick up the new value. Tokyo is UTC+9, so a window counted from
            // local time instead of UTC would be shifted by nine hours, and the one-minute-old
            // email would fall outside 30 minutes.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.True(WorkflowActionTests.Model<PowerEmailOpen>("{\"PowerEmailOpenCheck\"{\"Subject\":\"Spring\",\"Operator\":\"like\",\"OpenedInTheLast\":30,\"Unit\":\"minutes\"}").Evaluate(Organization(new[] { email }), Contact));
            }
            finally
            {
                // The previous value is restored even when the assertion fails. If TZ was unset,
                // zone is null, and setting null removes the variable again.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void AnEmptyRequiredFieldGivesItsError()
        {
            // An empty Subject is rejected with ArgumentNullException when Evaluate runs, even on
            // an organization with no records, and the message names the field.
            var ex = Assert.Throws<ArgumentNullException>(() => WorkflowActionTests.Model<PowerEmailOpen>("{\"PowerEmailOpenCheck\"{\"Subject\":\"\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}").Evaluate(new FakeOrganization().Service, Contact));
            Assert.Contains("The email subject is required.", ex.Message);
            // A window of 0 is rejected. Assert.Throws demands this exact type, so the check fails
            // if ArgumentNullException is thrown instead, even though that type derives from
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => WorkflowActionTests.Model<PowerSurveySubmit>("{\"PowerSurveySubmitCheck\"{\"SurveyName\":\"x\",\"Operator\":\"eq\",\"SubmittedInTheLast\":0,\"Unit\":\"days\"}").Evaluate(new FakeOrganization().Service, Contact));
        }
    }
}
