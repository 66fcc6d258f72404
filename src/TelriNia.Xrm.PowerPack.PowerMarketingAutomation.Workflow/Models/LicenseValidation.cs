/*
 * Holds the outcome of a license check: a flag and a message.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models
{
    public class LicenseValidation
    {
        public bool Verified { get; set; }
        public string Message { get; set; }
    }
}
