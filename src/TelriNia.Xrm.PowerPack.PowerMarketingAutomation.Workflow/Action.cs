/*
 * Runs one marketing-automation action chosen by a JSON string. It first checks the license, then
 * picks a model type from the string's opening key and deserializes the rest of the string into a
 * Models.BaseAction subclass. It then calls that object's Execute with an organization service and
 * a contact or lead reference. Outcomes are reported through Result and Message, and every failure
 * is caught and turned into Message text instead of escaping the activity.
 */
using System;
using System.Activities;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow
{
    /// <summary>
    /// A custom workflow step; the workflow engine fills and reads the properties marked with the
    /// Input and Output attributes.
    /// </summary>
    public class Action : CodeActivity
    {
        /// <summary>
        /// Must start with an action key such as {"PowerSMSSend". Blank or whitespace-only text
        /// stops the step before any action is tried.
        /// </summary>
        [Input("Data")]
        public InArgument<string> Data { get; set; }

        [Input("Contact"), ReferenceTarget("contact")]
        public InArgument<EntityReference> Contact { get; set; }

        /// <summary>
        /// Read only when Contact is empty, so a bound contact wins over a lead; if neither is
        /// bound, the reference stays null.
        /// </summary>
        [Input("Lead"), ReferenceTarget("lead")]
        public InArgument<EntityReference> Lead { get; set; }                

        /// <summary>
        /// Set only after an action's Execute returns; the license, empty-data, no-match and error
        /// paths leave it unset.
        /// </summary>
        [Output("Result")]
        public OutArgument<bool> Result { get; set; }

        /// <summary>
        /// Holds the license message, the empty-data text, the action's own message or an error
        /// description, depending on which path ran.
        /// </summary>
        [Output("Message")]
        public OutArgument<string> Message { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            var executionContextFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // In this SDK a null user id gives a service that runs as the system user, not as the
            // user who started the workflow.
            var service = executionContextFactory.CreateOrganizationService(null);

            var workflowContext = executionContext.GetExtension<IWorkflowContext>();

            var data = Data.Get(executionContext);            

            // The license is checked before Data, so an unlicensed organization gets only the
            // license message even when Data is empty.
            var license = Helpers.Common.isLicenseVerified(workflowContext, service);
            if (!license.Verified)
            {
                Message.Set(executionContext, license.Message);
            }
            else if (String.IsNullOrWhiteSpace(data))
            {
                Message.Set(executionContext, "Data parameter was not provided and is required.");
            }
            else
            {
                // This outer handler covers reading the arguments and deserializing; failures
                // inside the action itself are caught separately below.
                try
                {
                    Models.BaseAction instance = null;
                    EntityReference erContact = Contact.Get<EntityReference>(executionContext);
                    if (erContact == null)
                        erContact = Lead.Get<EntityReference>(executionContext);

                    // Each prefix includes the key's closing quote, so one key cannot match the
                    // start of a longer one, and the order of these tests does not change which
                    // type is picked. Only the prefix is cut off: for {"PowerSMSSend":{...}} the
                    // text passed on is :{...}}. A key not in this list leaves instance null.
                    if (data.StartsWith("{\"PowerEmailSend\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.SendEmail>(data.Substring("{\"PowerEmailSend\"".Length));
                    else if (data.StartsWith("{\"PowerSMSSend\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.SendSMS>(data.Substring("{\"PowerSMSSend\"".Length));
                    else if (data.StartsWith("{\"PowerCreateTaskAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.CreateNewTask>(data.Substring("{\"PowerCreateTaskAction\"".Length));
                    else if (data.StartsWith("{\"PowerCreatePhoneCallAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.CreateNewPhoneCall>(data.Substring("{\"PowerCreatePhoneCallAction\"".Length));
                    else if (data.StartsWith("{\"PowerAddToMarketingListAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.AddToMarketingList>(data.Substring("{\"PowerAddToMarketingListAction\"".Length));
                    else if (data.StartsWith("{\"PowerRemoveFromMarketingListAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.RemoveFromMarketingList>(data.Substring("{\"PowerRemoveFromMarketingListAction\"".Length));
                    else if (data.StartsWith("{\"PowerWorkflowAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.RunWorkflow>(data.Substring("{\"PowerWorkflowAction\"".Length));
                    else if (data.StartsWith("{\"PowerShareSend\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.SendPowerShareBundle>(data.Substring("{\"PowerShareSend\"".Length));
                    else if (data.StartsWith("{\"PowerForScoreAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.AddOrSubtractScore>(data.Substring("{\"PowerForScoreAction\"".Length));
                    else if (data.StartsWith("{\"PowerNotifyOwningUserOrTeam\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.NotifyOwningUserOrTeam>(data.Substring("{\"PowerNotifyOwningUserOrTeam\"".Length));
                    else if (data.StartsWith("{\"PowerAssignOwnerAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.AssignOwner>(data.Substring("{\"PowerAssignOwnerAction\"".Length));
                    else if (data.StartsWith("{\"PowerJumpToCampaignAction\""))
                        instance = Helpers.Common.DeserializeJson<Models.Actions.JumpToCampaign>(data.Substring("{\"PowerJumpToCampaignAction\"".Length));

                    if (instance != null)
                    {
                        try
                        {
                            bool result = instance.Execute(service, erContact);
                            Result.Set(executionContext, result);

                            // A blank action message leaves Message unset instead of writing empty
                            // text.
                            if(!String.IsNullOrWhiteSpace(instance.Message))
                                Message.Set(executionContext, instance.Message);
                        }
                        catch (Exception ex)
                        {
                            // Errors from the action go through GetExceptionMessage, and Result
                            // stays unset.
                            Message.Set(executionContext, Helpers.Common.GetExceptionMessage(ex));
                        }
                    }
                    else
                    {
                        // Reached when Data is not blank but starts with none of the listed keys.
                        Message.Set(executionContext, "Action could not be matched. Contact Contoso Partners for assistance.");
                    }
                }
                catch (Exception ex)
                {
                    // Keeps only the exception's own message behind a fixed prefix; the exception
                    // type and stack trace are dropped.
                    Message.Set(executionContext, String.Concat("An unexpected error occurred: ", ex.Message));
                }
            }
        }
    }
}
