// Stand-in for System.Activities (the Windows Workflow runtime, not served for .NET):
// only the members that the custom workflow activities use.
using System;
using System.Collections.Generic;

namespace System.Activities
{
    public abstract class Activity
    {
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class ActivityContext
    {
        private readonly IEnumerable<object> _extensions;

        internal ActivityContext(IEnumerable<object> extensions)
        {
            _extensions = extensions;
        }

        internal Dictionary<Argument, object> Values { get; } = new Dictionary<Argument, object>();

        public T GetExtension<T>() where T : class
        {
            foreach (var extension in _extensions)
            {
                if (extension is T found)
                    return found;
            }
            return null;
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(IEnumerable<object> extensions) : base(extensions)
        {
        }
    }

    public abstract class Argument
    {
        public T Get<T>(ActivityContext context)
        {
            return context.Values.TryGetValue(this, out var value) && value != null ? (T)value : default(T);
        }
    }

    public sealed class InArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return Get<T>(context);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public void Set(ActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }
}
