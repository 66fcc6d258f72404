// Stand-in for the Dataverse host: an in-memory organization on FakeXrmEasy, with the plug-in context,
// its service provider and the workflow host's extensions, so the plug-ins and activities run as they would there.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace PowerMarketingAutomation.Host
{
    public class FakeOrganization
    {
        public FakeOrganization(params Entity[] entities)
        {
            Context = MiddlewareBuilder.New()
                .Use(next => (context, request) => Refusal?.Invoke(request) is string reason
                    ? throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = reason }, reason)
                    : AnswerAliases(request, next(context, InUtc(request))))
                .AddCrud()
                .AddFakeMessageExecutors(typeof(FakeXrmEasy.FakeMessageExecutors.RetrieveEntityRequestExecutor).Assembly)
                .AddFakeMessageExecutors(typeof(FakeOrganization).Assembly)
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            Context.Initialize(entities);
            Service = Context.GetOrganizationService();
            PluginContext = Context.GetDefaultPluginContext();
            // The organization id is new on each instance and the name is fixed, unlike a real
            // organization, whose id and unique name stay the same.
            PluginContext.OrganizationId = Guid.NewGuid();
            PluginContext.OrganizationName = "contoso";
        }

        public IXrmFakedContext Context { get; }

        /// <summary>
        /// Why the organization refuses a request with a fault, as Dataverse refuses a write that names a record that
        /// is gone; null accepts it
        /// </summary>
        public Func<OrganizationRequest, string> Refusal { get; set; }

        public IOrganizationService Service { get; }

        public XrmFakedPluginExecutionContext PluginContext { get; }

        public IServiceProvider ServiceProvider
        {
            get { return Context.GetPluginContextProperties().GetServiceProvider(PluginContext); }
        }

        /// <summary>
        /// Declares the columns of these records' entities as a Dataverse organization knows them, each typed by its
        /// value in the records (a column that holds null as text): fetches then compare them by type, and refuse a
        /// column that is not declared
        /// </summary>
        public void DeclareColumns(params Entity[] records)
        {
            foreach (var entity in records.GroupBy(record => record.LogicalName))
            {
                var metadata = new EntityMetadata { LogicalName = entity.Key };
                metadata.SetAttributeCollection(entity.SelectMany(record => record.Attributes).GroupBy(column => column.Key, column => column.Value)
                    .Select(column => Column(column.Key, column.FirstOrDefault(value => value != null))));
                Context.InitializeMetadata(metadata);
            }
        }

        private static AttributeMetadata Column(string name, object value)
        {
            // Any other value type, such as bool, decimal, Money or OptionSetValue, is declared as
            // text here, unlike Dataverse, which gives each column its own type.
            AttributeMetadata column = value switch
            {
                DateTime _ => new DateTimeAttributeMetadata(),
                int _ => new IntegerAttributeMetadata(),
                EntityReference _ => new LookupAttributeMetadata(),
                Guid _ => new UniqueIdentifierAttributeMetadata(),
                _ => new StringAttributeMetadata()
            };
            column.LogicalName = name;
            return column;
        }

        /// <summary>
        /// Runs a plug-in on a custom message with these input parameters and hands back its output parameters
        /// </summary>
        public ParameterCollection ExecutePlugin(IPlugin plugin, string messageName, ParameterCollection inputs)
        {
            PluginContext.MessageName = messageName;
            PluginContext.InputParameters = inputs;
            PluginContext.OutputParameters = new ParameterCollection();
            Context.ExecutePluginWith(PluginContext, plugin);
            return PluginContext.OutputParameters;
        }

        /// <summary>
        /// Runs a workflow activity as the workflow host does, with its inputs, and hands back its outputs
        /// </summary>
        public IDictionary<string, object> InvokeActivity(CodeActivity activity, IDictionary<string, object> inputs)
        {
            var pluginProperties = Context.GetPluginContextProperties();
            var invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(new WorkflowContext(PluginContext));
            invoker.Extensions.Add(pluginProperties.TracingService);
            invoker.Extensions.Add(pluginProperties.OrganizationServiceFactory);
            return invoker.Invoke(inputs);
        }

        /// <summary>
        /// Puts each aliased column of a fetch's main entity on the returned records under its alias, as an
        /// AliasedValue, the way Dataverse answers it (FakeXrmEasy answers it under the column's own name)
        /// </summary>
        private static OrganizationResponse AnswerAliases(OrganizationRequest request, OrganizationResponse response)
        {
            if (!(request is RetrieveMultipleRequest retrieve) || !(retrieve.Query is FetchExpression fetch))
                return response;
            var entity = XDocument.Parse(fetch.Query).Root.Element("entity");
            var aliased = entity.Elements("attribute")
                .Where(a => a.Attribute("alias") != null && a.Attribute("aggregate") == null && a.Attribute("groupby") == null)
                .ToList();
            foreach (var record in ((RetrieveMultipleResponse)response).EntityCollection.Entities)
            {
                var values = new AttributeCollection();
                values.AddRange(record.Attributes);
                foreach (var attribute in aliased)
                {
                    var name = (string)attribute.Attribute("name");
                    if (values.Contains(name))
                        record[(string)attribute.Attribute("alias")] = new AliasedValue((string)entity.Attribute("name"), name, values[name]);
                }
            }
            return response;
        }

        /// <summary>
        /// Reads each date of a fetch's conditions that is marked as UTC as UTC, the way Dataverse reads it (FakeXrmEasy
        /// reads it as the machine's local time)
        /// </summary>
        private static OrganizationRequest InUtc(OrganizationRequest request)
        {
            if (!(request is RetrieveMultipleRequest retrieve) || !(retrieve.Query is FetchExpression fetch))
                return request;
            var document = XDocument.Parse(fetch.Query);
            foreach (var value in document.Descendants("condition").Attributes("value"))
            {
                if (value.Value.EndsWith("Z") && DateTime.TryParse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date))
                    value.Value = date.ToString("s");
            }
            fetch.Query = document.ToString();
            return request;
        }

        /// <summary>
        /// Only the identity, organization and parameter properties are copied. The other
        /// IWorkflowContext members keep their defaults here, whereas the workflow host fills them.
        /// </summary>
        private class WorkflowContext : XrmFakedPluginExecutionContext, IWorkflowContext
        {
            public WorkflowContext(XrmFakedPluginExecutionContext context)
            {
                UserId = context.UserId;
                InitiatingUserId = context.InitiatingUserId;
                BusinessUnitId = context.BusinessUnitId;
                OrganizationId = context.OrganizationId;
                OrganizationName = context.OrganizationName;
                CorrelationId = context.CorrelationId;
                InputParameters = context.InputParameters;
                OutputParameters = context.OutputParameters;
            }
        }
    }
}
