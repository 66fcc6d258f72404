/*
 * Turns a wait step's data string into the date and time at which the workflow should resume.
 * After a license check, the string must start with a prefix resource, and the rest is JSON for a
 * Timeout object. That object either computes a relative time from a number and unit or supplies
 * an absolute date string to parse. Problems are reported through the Message output rather than
 * thrown, and Result is set only when a time is produced.
 */
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Wait;
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow
{
    /// <summary>
    /// Parses the Wait Step's JSON data and calculates when to process the next step
    /// </summary>
    public class Wait : CodeActivity
    {
        /// <summary>
        /// Step Data
        /// </summary>
        [Input("Data")]
        public InArgument<string> Data { get; set; }
        /// <summary>
        /// The UTC date and time to resume processing the Workflow
        /// </summary>
        [Output("Result")]
        public OutArgument<DateTime> Result { get; set; }
        /// <summary>
        /// Message for user if something goes wrong while executing the Workflow
        /// </summary>
        [Output("Message")]
        public OutArgument<string> Message { get; set; }
        protected override void Execute(CodeActivityContext executionContext)
        {
            string data = Data.Get(executionContext);
            ITracingService tracer = executionContext.GetExtension<ITracingService>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Passing null instead of a user id creates a service that runs as the system user;
            // here it is used only for the license check.
            IOrganizationService service = factory.CreateOrganizationService(null);
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            //make sure the license is valid before continuing
            var license = Common.isLicenseVerified(context, service);
            // Each early return leaves Result unset, so a caller can use Message to tell a failed
            // run from a computed time.
            if (!license.Verified)
            {
                Message.Set(executionContext, license.Message);
                return;
            }

            //if empty nothing to do
            if (string.IsNullOrWhiteSpace(data))
            {
                Message.Set(executionContext, Resources.Resources.wait_step_empty_data);
                return;
            }
            try
            {
                Timeout timeoutObj = null;
                // For example, the prefix followed by a JSON object with IsTimeTypeRelative true,
                // Number 2 and the day unit yields a Timeout whose CalculateTimeout gives two days
                // from now.
                if (data.StartsWith(Resources.Resources.wait_step_data_prefix))
                {
                    timeoutObj = Common.DeserializeJson<Timeout>(data.Substring(Resources.Resources.wait_step_data_prefix.Length));
                }
                else
                {
                    Message.Set(executionContext, Resources.Resources.wait_step_missing_prefix_data);
                    return;
                }

                // This inner catch handles the InvalidOperationException that CalculateTimeout
                // throws for an unrecognised unit and reports its message as it is. Other errors,
                // such as a date string that DateTime.Parse cannot read, fall through to the outer
                // catch, which adds an exception resource in front.
                try
                {
                    if (timeoutObj.IsTimeTypeRelative)
                    {
                        //Relative
                        DateTime dt = timeoutObj.CalculateTimeout();
                        Result.Set(executionContext, dt);
                    }
                    else
                    {
                        //Absolute
                        DateTime dt = DateTime.Parse(timeoutObj.UtcAbsoluteDateTime);
                        Result.Set(executionContext, dt);
                    }
                }
                catch (InvalidOperationException iex)
                {
                    Message.Set(executionContext, iex.Message);
                }

            }
            catch (Exception ex)
            {
                Message.Set(executionContext,Resources.Resources.wait_step_exception_occured + ex.Message);
            }
        }
    }
}
