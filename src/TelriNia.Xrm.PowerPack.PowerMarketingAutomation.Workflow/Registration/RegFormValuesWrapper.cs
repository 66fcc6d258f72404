/*
 * Turns a JSON string into a RegFormValues object by encoding it as UTF-8 and reading it with
 * DataContractJsonSerializer.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using TelriNia.Xrm.PowerPack.RegistrationService;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    public class RegFormValuesWrapper
    {
        public static RegFormValues GetRegFormValues(string strJSON)
        {
            // A null string makes GetBytes throw before any parsing; the stream is disposed once
            // ReadObject returns.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strJSON)))
            {
                return (RegFormValues)(new DataContractJsonSerializer(typeof(RegFormValues))).ReadObject(ms);
            }
        }
    }
}
