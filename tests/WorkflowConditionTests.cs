extern alias workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using PowerMarketingAutomation.Host;
using Xunit;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using workflow::TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions;

namespace PowerMarketingAutomation.Tests
{
    /// <summary>
    /// Conditions built from their data string as Check builds them. FakeXrmEasy evaluates only the fetches that
    /// have no arithmetic condition (gt, on-or-after) on a late-bound column: see README.md.
    /// </summary>
    public class WorkflowConditionTests
    {
        private static readonly EntityReference Contact = new EntityReference("contact", Guid.NewGuid());

        public static IEnumerable<object[]> Conditions()
        {
            var visit = new Entity("powerwebtrafficvisit", Guid.NewGuid()) { ["powerwebtrafficvisitpagename"] = "home page" };
            yield return Case<PowerWebTrafficVisit>("{\"PowerWebTrafficVisitCheck\"{\"PageName\":\"home\",\"Operator\":\"like\",\"VisitedInTheLast\":4,\"Unit\":\"hour\"}",
                new Entity("powerwebtrafficvisit_contact", Guid.NewGuid()) { ["powerwebtrafficvisitid"] = visit.Id, ["powerwebtrafficvisit_contactid"] = Contact.Id }, visit);
            yield return Case<PowerZapEventRegistered>("{\"PowerZapEventRegisteredCheck\"{\"EventName\":\"Expo\",\"Operator\":\"like\"}",
                new Entity("powerzapbasedregistrant", Contact.Id));
        }

        private static object[] Case<T>(string data, Entity match, params Entity[] others) where T : BaseCondition
        {
            return new object[] { typeof(T).Name, (Func<BaseCondition>)(() => WorkflowActionTests.Model<T>(data)), match, others };
        }

        [Theory]
        [MemberData(nameof(Conditions))]
        public void IsTrueOnlyForAMatchingRecord(string condition, Func<BaseCondition> build, Entity match, Entity[] others)
        {
            Assert.False(build().Evaluate(new FakeOrganization(others).Service, Contact), condition + " with no record");
            Assert.True(build().Evaluate(new FakeOrganization(others.Append(match).ToArray()).Service, Contact), condition + " with a matching record");
        }

        [Fact]
        public void AnEmptyRequiredFieldGivesItsError()
        {
            var ex = Assert.Throws<ArgumentNullException>(() => WorkflowActionTests.Model<PowerEmailOpen>("{\"PowerEmailOpenCheck\"{\"Subject\":\"\",\"Operator\":\"like\",\"OpenedInTheLast\":2,\"Unit\":\"days\"}").Evaluate(new FakeOrganization().Service, Contact));
            Assert.Contains("The email subject is required.", ex.Message);
            Assert.Throws<ArgumentException>(() => WorkflowActionTests.Model<PowerSurveySubmit>("{\"PowerSurveySubmitCheck\"{\"SurveyName\":\"x\",\"Operator\":\"eq\",\"SubmittedInTheLast\":0,\"Unit\":\"days\"}").Evaluate(new FakeOrganization().Service, Contact));
        }
    }
}
