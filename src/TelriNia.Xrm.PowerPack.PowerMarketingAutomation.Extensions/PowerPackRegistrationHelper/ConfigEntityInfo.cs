/*
 * Plain holder of four settable strings: an entity name, a value field, a name field and that name
 * field's value.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        public ConfigEntityInfo()
        { }
        public string EntityName { get; set; }
        public string ValueField { get; set; }
        public string NameField { get; set; }
        public string NameFieldValue { get; set; }
    }
}
