// Stand-in for System.Activities.WorkflowInvoker: runs one CodeActivity the way the workflow host does.
// It binds the InArgument/OutArgument properties by name, hands out the extensions
// (IWorkflowContext, ITracingService, IOrganizationServiceFactory) and runs Execute.
using System.Collections.Generic;
using System.Reflection;

namespace System.Activities
{
    public class WorkflowInvoker
    {
        private readonly CodeActivity _activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            _activity = activity;
        }

        public List<object> Extensions { get; } = new List<object>();

        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            var context = new CodeActivityContext(Extensions);
            var arguments = new List<KeyValuePair<string, Argument>>();
            foreach (var property in _activity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType))
                    continue;
                var argument = (Argument)Activator.CreateInstance(property.PropertyType);
                property.SetValue(_activity, argument);
                arguments.Add(new KeyValuePair<string, Argument>(property.Name, argument));
                // Input keys that name no argument property are silently ignored here, whereas the
                // WorkflowInvoker in System.Activities throws for them.
                if (inputs != null && inputs.TryGetValue(property.Name, out var value))
                    context.Values[argument] = value;
            }

            _activity.Run(context);

            var outputs = new Dictionary<string, object>();
            foreach (var argument in arguments)
            {
                // InOutArgument values are not returned, unlike the real invoker.
                if (argument.Value.GetType().GetGenericTypeDefinition() == typeof(OutArgument<>) && context.Values.TryGetValue(argument.Value, out var value))
                    outputs[argument.Key] = value;
            }
            return outputs;
        }
    }
}
