namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    public static class Constants
    {
        /// <summary>
        /// The config record that holds the organization's licence key
        /// </summary>
        public static class LicenseSetting
        {
            /// <summary>
            /// These four names go together into the registration check that the licensed actions
            /// run first.
            /// </summary>
            public const string EntityName = "yas_configuration";
            public const string NameField = "yas_name";
            public const string ValueField = "yas_value";
            public const string NameFieldValue = "OrgLicenseKey";
        }
    }
}
