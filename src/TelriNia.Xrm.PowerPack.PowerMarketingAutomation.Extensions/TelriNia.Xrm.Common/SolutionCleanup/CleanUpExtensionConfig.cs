/*
 * Holds six settable string values, each null until assigned, with no checks or defaults of its
 * own.
 */
namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class CleanUpExtensionConfig
    {
        public string powerPackName { get; set; }

        public string entityName { get; set; }

        public string entityIdField { get; set; }

        public string nameField { get; set; }

        public string valueField { get; set; }

        public string cleanupExtensionMessage { get; set; }
    }
}
