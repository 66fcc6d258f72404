/*
 * Writes plugin log records as rows of a configurable log table and gates them by a level read
 * once from a configurable settings table. CreateInstance builds the logger, stores the
 * organization and tracing services, and then calls Update, which sets the three level flags. Each
 * Info, Warn and Error call checks its flag and hands off to LogToDataverse, which creates one log
 * row and traces it. Exception overloads first flatten the exception and its inner exceptions into
 * text. Failures while reading settings or writing logs are swallowed, so logging never throws
 * into the calling plugin.
 */
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.Common
{
    public class PluginLogger
    {
        /// <summary>
        /// ThreadStatic gives each thread its own logger, so Instance returns null on a thread
        /// where CreateInstance has not yet run.
        /// </summary>
        [ThreadStatic] private static PluginLogger _instance;
        private IOrganizationService _service;
        private ITracingService _tracingService;

        // Logging configuration
        private PluginLoggerConfig _config;
        private string _logPluginName;

        // Log levels
        private bool _isInfoEnabled;
        private bool _isWarnEnabled;
        private bool _isErrorEnabled;

        /// <summary>
        /// The name gets a " - " suffix so that log row names read as "Name - timestamp"; a blank
        /// name leaves only the timestamp.
        /// </summary>
        private PluginLogger(PluginLoggerConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.LogPluginName))
            {
                _logPluginName = "";
            }
            else
            {
                _logPluginName = config.LogPluginName + " - ";
            }

            _config = config;
        }

        /// <summary>
        /// Each call replaces this thread's logger and runs a fresh settings query, so a changed
        /// log level only takes effect on the next CreateInstance. The services must be assigned
        /// before Update runs, because Update queries through _service.
        /// </summary>
        public static PluginLogger CreateInstance(PluginLoggerConfig config, IOrganizationService service, ITracingService tracingService)
        {
            _instance = new PluginLogger(config);
            _instance._service = service;
            _instance._tracingService = tracingService;

            _instance.Update();

            return _instance;
        }

        public static PluginLogger Instance
        {
            get
            {
                return _instance;
            }
        }

        public bool IsInfoEnabled
        {
            get
            {
                return _isInfoEnabled;
            }
        }

        public bool IsWarnEnabled
        {
            get
            {
                return _isWarnEnabled;
            }
        }

        public bool IsErrorEnabled
        {
            get
            {
                return _isErrorEnabled;
            }
        }

        public void Info(string message)
        {
            if (_isInfoEnabled)
            {
                // Passing the message as an argument to "{0}" keeps braces inside the message from
                // being read as format placeholders.
                this.LogToDataverse("INFO", "{0}", message);
            }
        }

        public void Warn(string message)
        {
            if (_isWarnEnabled)
            {
                this.LogToDataverse("WARN", "{0}", message);
            }
        }

        public void Error(string message)
        {
            if (_isErrorEnabled)
            {
                this.LogToDataverse("ERROR", "{0}", message);
            }
        }

        public void Info(string message, Exception ex)
        {
            if (_isInfoEnabled)
            {
                // The message and the exception text are joined by a single space.
                this.LogToDataverse("INFO", "{0} {1}", message, GetExceptionInformation(ex));
            }
        }

        public void Warn(string message, Exception ex)
        {
            if (_isWarnEnabled)
            {
                this.LogToDataverse("WARN", "{0} {1}", message, GetExceptionInformation(ex));
            }
        }

        public void Error(string message, Exception ex)
        {
            if (_isErrorEnabled)
            {
                this.LogToDataverse("ERROR", "{0} {1}", message, GetExceptionInformation(ex));
            }
        }

        /// <summary>
        /// All flags start false, so a missing settings row, an empty value, an unknown level or a
        /// failed query all disable logging.
        /// </summary>
        private void Update()
        {
            // Null settings
            _isInfoEnabled = false;
            _isWarnEnabled = false;
            _isErrorEnabled = false;

            try
            {
                QueryByAttribute configQuery = new QueryByAttribute(_config.ConfigEntityName);
                configQuery.ColumnSet = new ColumnSet(_config.ConfigValueAttributeName);
                // The settings row is found by its primary attribute equalling "LogLevel". If
                // several rows match, only the first is used.
                configQuery.AddAttributeValue(_config.ConfigPrimaryAttributeName, "LogLevel");
                EntityCollection configEntities = _service.RetrieveMultiple(configQuery);
                string level = null;
                if (configEntities != null && configEntities.Entities.Count > 0)
                {
                    Entity entity = configEntities.Entities[0];
                    if (entity.Contains(_config.ConfigValueAttributeName))
                    {
                        level = entity.GetAttributeValue<string>(_config.ConfigValueAttributeName);
                    }
                }

                if (!string.IsNullOrWhiteSpace(level))
                {
                    // Levels are compared case-insensitively and each level turns on every level
                    // above it. For example, "warn" gives info false, warn true and error true,
                    // while "all" or "info" turns on all three.
                    level = level.ToLower();
                    _isInfoEnabled = level == "all" || level == "info";
                    _isWarnEnabled = _isInfoEnabled || level == "warn";
                    _isErrorEnabled = _isWarnEnabled || level == "error";
                }


            }
            catch
            {
                // Do nothing. We will rely on the defaults
            }
        }

        private void LogToDataverse(string level, string format, params object[] args)
        {
            try
            {

                Entity entity = new Entity(_config.LogEntityName);
                // The row name is the plugin name prefix plus the local time, formatted as
                // day-month-year and then hours:minutes:seconds.
                entity[_config.LogPrimaryAttributeName] = _logPluginName + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                entity[_config.LogLevelAttributeName] = level;
                entity[_config.LogMessageAttributeName] = string.Format(format, args);
                _service.Create(entity);


                // The trace runs only after Create succeeds, so a failed insert leaves no trace
                // entry.
                _tracingService.Trace("Log was added level: '{0}' message: '{1}'", level, entity[_config.LogMessageAttributeName].ToString());

            }
            catch
            {
                // Do nothing. There isn't really any thing we can do
            }
        }

        /// <summary>
        /// The type checks use exact type equality, so subclasses of the two named types fall
        /// through to the generic branch. Inner exceptions are rendered by recursion, nesting each
        /// level of the chain.
        /// </summary>
        private string GetExceptionInformation(Exception e)
        {
            string message = "";
            if (e.GetType().Equals(typeof(FaultException<OrganizationServiceFault>)))
            {
                FaultException<OrganizationServiceFault> orgEx = (FaultException<OrganizationServiceFault>)e;
                message += "SOAP FAULT:";
                message += "\n\tTimestamp: " + orgEx.Detail.Timestamp;
                message += "\n\tCode: " + orgEx.Detail.ErrorCode;
                message += "\n\tMessage: " + orgEx.Detail.Message;
                message += "\n\tTrace: " + orgEx.Detail.TraceText;
                // Only one level of InnerFault is shown, with its message and trace text.
                message += "\n\tInner Fault: " + (null == orgEx.Detail.InnerFault ? "No Inner Fault" : orgEx.Detail.InnerFault.Message + "\n\tTrace: " + orgEx.Detail.InnerFault.TraceText);
            }
            else if (e.GetType().Equals(typeof(TimeoutException)))
            {
                TimeoutException tEx = (TimeoutException)e;
                message += "SOAP FAULT:";
                message += "\n\tMessage: " + tEx.Message;
                message += "\n\tStackTrace: " + tEx.StackTrace;
                message += "\n\tInner Fault: " + (null == tEx.InnerException ? "No Inner Fault" : GetExceptionInformation(tEx.InnerException));
            }
            else
            {
                message += "SOAP FAULT:";
                message += "\n\tMessage: " + e.Message;
                message += "\n\tStackTrace: " + e.StackTrace;
                if (e.InnerException != null)
                    message += "\n\t\t-----Inner Fault-----\n" + GetExceptionInformation(e.InnerException);
            }
            return message;
        }
    }

    /// <summary>
    /// These names are used as given in queries and entity attributes. The three Config* names
    /// describe the settings table, and the Log* names describe the log table.
    /// </summary>
    public class PluginLoggerConfig
    {
        public string ConfigEntityName { get; set; }

        public string ConfigPrimaryAttributeName { get; set; }

        public string ConfigValueAttributeName { get; set; }

        public string LogPluginName { get; set; }

        public string LogEntityName { get; set; }

        public string LogPrimaryAttributeName { get; set; }

        public string LogLevelAttributeName { get; set; }

        public string LogMessageAttributeName { get; set; }
    }
}
