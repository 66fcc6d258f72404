/*
 * Holds fixed strings for two areas. The wait step gets a data prefix, the three accepted time
 * units and its error messages. The email condition gets a parameter name, the like operator and
 * wildcard, and its error messages. Each is const, so callers carry a compiled-in copy and must be
 * rebuilt after a change.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Resources
{
    /// <summary>
    /// The strings that the workflow activities and their models read
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Unescaped, this reads {"PowerWait", the opening of a JSON object whose first key is
        /// PowerWait.
        /// </summary>
        public const string wait_step_data_prefix = "{\"PowerWait\"";
        public const string wait_step_minute = "minutes";
        public const string wait_step_hour = "hours";
        public const string wait_step_day = "days";
        public const string wait_step_empty_data = "The wait step has no data.";
        public const string wait_step_missing_prefix_data = "The wait step data does not start with the wait prefix.";
        public const string wait_step_invalid_time_unit = "The wait step time unit is not valid: use minutes, hours or days.";
        public const string wait_step_exception_occured = "An error occurred while working out the wait step: ";

        public const string condition_resource_param_name = "Data";
        public const string condition_empty_email = "The email subject is required.";
        public const string condition_empty_operator = "The operator is required.";
        public const string condition_empty_unit = "The unit is required.";
        public const string condition_open_greater_than_zero = "Opened in the last must be greater than zero.";
        public const string condition_like_operator = "like";
        public const string condition_like_wildcard = "%";
        public const string condition_missing_attribute_emailopencount = "The email entity has no poma_emailopencount attribute.";
        /// <summary>
        /// This is a composite format with two placeholders, so it needs string.Format with two
        /// arguments.
        /// </summary>
        public const string condition_unable_to_evaluate_email_open = "Unable to evaluate the email open condition. {0} {1}";
    }
}
