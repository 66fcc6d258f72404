/*
 * Action kinds; ActionTypeFromOptionSetValue produces only SendEmail, SendSMS and RunWorkflow.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    public enum ActionType
    {
        SendEmail,
        SendSMS,
        RunWorkflow,
        AddToMarketingList,
        RemoveFromMarketingList,
        CreateNewPhoneCall,
        CreateNewTask,
        AddOrSubtractScore
    }
}
