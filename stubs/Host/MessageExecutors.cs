// Stand-in for the Dataverse host: the messages that FakeXrmEasy lacks and the jobs send,
// each doing its work on the in-memory records.
using System;
using System.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace PowerMarketingAutomation.Host
{
    /// <summary>Removes the member from the marketing list: the listmember row of that list and entity</summary>
    public class RemoveMemberListRequestExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is RemoveMemberListRequest;

        public Type GetResponsibleRequestType() => typeof(RemoveMemberListRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var remove = (RemoveMemberListRequest)request;
            var service = ctx.GetOrganizationService();
            var query = new QueryExpression("listmember") { ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("listid", ConditionOperator.Equal, remove.ListId);
            query.Criteria.AddCondition("entityid", ConditionOperator.Equal, remove.EntityId);
            foreach (var member in service.RetrieveMultiple(query).Entities)
                service.Delete("listmember", member.Id);
            return new RemoveMemberListResponse();
        }
    }

    /// <summary>Records the workflow run as an asyncoperation and returns its id</summary>
    public class ExecuteWorkflowRequestExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is ExecuteWorkflowRequest;

        public Type GetResponsibleRequestType() => typeof(ExecuteWorkflowRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var execute = (ExecuteWorkflowRequest)request;
            // Only an asyncoperation row is created here and the workflow itself never runs,
            // unlike Dataverse, which queues the workflow to run against the record.
            var run = new Entity("asyncoperation");
            run["workflowactivationid"] = new EntityReference("workflow", execute.WorkflowId);
            run["entityid"] = execute.EntityId;
            var response = new ExecuteWorkflowResponse();
            response.Results["Id"] = ctx.GetOrganizationService().Create(run);
            return response;
        }
    }

    /// <summary>Counts the organization's enabled users</summary>
    public class RetrieveOrganizationResourcesRequestExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) => request is RetrieveOrganizationResourcesRequest;

        public Type GetResponsibleRequestType() => typeof(RetrieveOrganizationResourcesRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var users = ctx.CreateQuery("systemuser").Count(user => user.GetAttributeValue<bool>("isdisabled") == false);
            var response = new RetrieveOrganizationResourcesResponse();
            // Only CurrentNumberOfActiveUsers is filled, and a user with no isdisabled value
            // counts as enabled, since GetAttributeValue<bool> then gives false.
            response.Results["OrganizationResources"] = new OrganizationResources { CurrentNumberOfActiveUsers = users };
            return response;
        }
    }
}
