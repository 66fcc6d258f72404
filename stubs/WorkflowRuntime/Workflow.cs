// Stand-in for Microsoft.Xrm.Sdk.Workflow (not served for .NET): the attributes that mark
// an activity's arguments for the workflow designer, and the workflow execution context.
using System;

namespace Microsoft.Xrm.Sdk.Workflow
{
    /// <summary>
    /// It declares no members of its own, unlike the SDK's IWorkflowContext, which adds members
    /// such as StageName, WorkflowCategory and ParentContext.
    /// </summary>
    public interface IWorkflowContext : IExecutionContext
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
        public InputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputAttribute : Attribute
    {
        public OutputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReferenceTargetAttribute : Attribute
    {
        public ReferenceTargetAttribute(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AttributeTargetAttribute : Attribute
    {
        public AttributeTargetAttribute(string entityName, string attributeName)
        {
            EntityName = entityName;
            AttributeName = attributeName;
        }

        public string EntityName { get; }

        public string AttributeName { get; }
    }
}
