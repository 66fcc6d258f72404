/*
 * Evaluates one marketing-automation condition chosen by a JSON string. After the license check,
 * it matches the string's opening key against a fixed list and deserializes the remainder into a
 * Models.BaseCondition subclass. It then asks that object to Evaluate against the contact, or
 * against the lead when no contact is given. The boolean answer goes to Result, problems are
 * reported only through Message, and a successful evaluation writes nothing to Message.
 */
using System;
using System.Activities;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow
{
    /// <summary>
    /// A custom workflow step whose attributed properties are bound to the step's parameters by the
    /// workflow engine.
    /// </summary>
    public class Check : CodeActivity
    {
        /// <summary>
        /// Must begin with a condition key such as {"PowerForScoreCheck". Whitespace-only text is
        /// rejected before any key lookup.
        /// </summary>
        [Input("Data")]
        public InArgument<string> Data { get; set; }

        [Input("Contact"), ReferenceTarget("contact")]
        public InArgument<EntityReference> Contact { get; set; }

        /// <summary>
        /// Read only if Contact is empty, so a contact is used when both are bound.
        /// </summary>
        [Input("Lead"), ReferenceTarget("lead")]
        public InArgument<EntityReference> Lead { get; set; }

        /// <summary>
        /// Written only when Evaluate returns normally; every other path leaves it unset.
        /// </summary>
        [Output("Result")]
        public OutArgument<bool> Result { get; set; }

        [Output("Message")]
        public OutArgument<string> Message { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            var executionContextFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // A null user id makes the factory return a service that runs as the system user, not
            // as the workflow's calling user.
            var service = executionContextFactory.CreateOrganizationService(null);

            var workflowContext = executionContext.GetExtension<IWorkflowContext>();

            var data = Data.Get(executionContext);            

            // The license is checked before Data, so an unlicensed organization sees only the
            // license message whatever Data holds.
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
                // This handler catches failures while reading arguments or deserializing; errors
                // from the condition itself are handled by the inner try.
                try
                {
                    Models.BaseCondition instance = null;

                    EntityReference erContact = Contact.Get(executionContext);
                    if (erContact == null)
                        erContact = Lead.Get(executionContext);

                    // The closing quote in each prefix keeps keys from matching one another, so
                    // the order of the tests does not matter. Only the prefix is removed: for
                    // {"PowerEmailSentCheck":{...}} the deserializer receives :{...}}. An unknown
                    // key leaves instance null.
                    if (data.StartsWith("{\"PowerEmailOpenCheck\""))
                        instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerEmailOpen>(data.Substring("{\"PowerEmailOpenCheck\"".Length));
                    else if (data.StartsWith("{\"PowerEmailSentCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerEmailSent>(data.Substring("{\"PowerEmailSentCheck\"".Length));
                        else if (data.StartsWith("{\"PowerEmailURLClickCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerEmailURLClick>(data.Substring("{\"PowerEmailURLClickCheck\"".Length));
                        else if (data.StartsWith("{\"PowerMailChimpOpenCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerMailChimpOpen>(data.Substring("{\"PowerMailChimpOpenCheck\"".Length));
                        else if (data.StartsWith("{\"PowerMailChimpURLClickCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerMailChimpURLClick>(data.Substring("{\"PowerMailChimpURLClickCheck\"".Length));
                        else if (data.StartsWith("{\"PowerWebTrafficVisitCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerWebTrafficVisit>(data.Substring("{\"PowerWebTrafficVisitCheck\"".Length));
                        else if (data.StartsWith("{\"PowerForScoreCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerScoreCheck>(data.Substring("{\"PowerForScoreCheck\"".Length)); 
                        else if (data.StartsWith("{\"PowerWebFormSubmitCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerWebFormSubmit>(data.Substring("{\"PowerWebFormSubmitCheck\"".Length));
                        else if (data.StartsWith("{\"PowerSurveySubmitCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerSurveySubmit>(data.Substring("{\"PowerSurveySubmitCheck\"".Length));
						 else if (data.StartsWith("{\"PowerSMSMessageReceivedCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerSMSMessageReceived>(data.Substring("{\"PowerSMSMessageReceivedCheck\"".Length));
                        else if (data.StartsWith("{\"PowerShareAttachmentOpenCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerShareAttachmentOpen>(data.Substring("{\"PowerShareAttachmentOpenCheck\"".Length));
                        else if (data.StartsWith("{\"PowerZapEventRegisteredCheck\""))
                            instance = Helpers.Common.DeserializeJson<Models.Conditions.PowerZapEventRegistered>(data.Substring("{\"PowerZapEventRegisteredCheck\"".Length));

                        // Null here means no key in the list matched the start of Data.
                        if (instance != null)
                        {
                            try
                            {
                                // erContact is passed as is and may be null when neither Contact
                                // nor Lead was bound.
                                bool result = instance.Evaluate(service, erContact);
                                Result.Set(executionContext, result);
                            }
                            catch (Exception ex)
                            {
                                // Evaluation errors are formatted by GetExceptionMessage, and
                                // Result keeps its unset state.
                                Message.Set(executionContext, Helpers.Common.GetExceptionMessage(ex));
                            }
                        }
                        else
                        {
                            // Reached only for non-blank Data whose opening key is not in the list
                            // above.
                            Message.Set(executionContext, "Check could not be matched. Contact Contoso Partners for assistance.");
                        }
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, behind a fixed prefix, for failures
                    // outside the evaluation itself.
                    Message.Set(executionContext, String.Concat("An unexpected error occurred: ", ex.Message));
                }
            }
        }
    }
}
