/*
 * Condition kinds with implicit ordinals 0 to 10; ConditionTypeFromOptionSetValue produces only
 * five, PowerEmailSent not among them.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions
{
    public enum ConditionType
    {
        PowerEmailOpen,
        PowerEmailSent,
        PowerEmailURLClick,
        PowerShareAttachmentOpen,
        PowerSMSMessageReceived,
        PowerWebTrafficVisit,
        PowerMailChimpOpen,
        PowerMailChimpURLClick,
        PowerScoreCompare,
        PowerWebFormSubmit,
        PowerSurverySubmit
    }
}
