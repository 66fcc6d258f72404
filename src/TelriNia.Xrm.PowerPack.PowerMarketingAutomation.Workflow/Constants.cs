/*
 * Holds string constants for the workflow code: two plain keys, two yas_ column names, a nested
 * group of six yas_ names, one attribute name and one error message. Each is const, so callers
 * compile the value into their own assemblies, and a changed value reaches them only when they are
 * rebuilt.
 */
namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow
{
    public static class Constants
    {
        public const string ParticipationCount = "ParticipationCount";
        public const string Participations = "yas_participations";
        public const string Subtraction = "Subtraction";
        public const string Rating = "yas_rating";

        public static class Entities
        {
            public const string yas_powermarketingautomationaction = "yas_powermarketingautomationaction";
            public const string yas_powermarketingautomationdescription = "yas_powermarketingautomationdescription";
            public const string yas_actiontype = "yas_actiontype";
            public const string yas_actionvalue = "yas_actionvalue";
            public const string yas_name = "yas_name";
            public const string yas_validationdays = "yas_validationdays";
        }

        public static class Attributes
        {
            public const string Trueactionlist = "yas_trueactionlist";
        }

        public static class Error
        {
            public const string WrongType = "The type is not supported.";
        }
    }
}
