/*
 * Converts between objects and JSON text with DataContractJsonSerializer, encoding the bytes as
 * UTF-8 in both directions; Execute uses JsonDeserialize to read its PassedDetail request.
 */
using System.Linq;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.CampaignGridExtension
{
    public class JsonHelper
    {
        /// <summary>
        /// JSON Serialization
        /// </summary>
        public static string JsonSerializer<T>(T t)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            ser.WriteObject(ms, t);
            // The serializer writes UTF-8 bytes, so the whole buffer is decoded with the same
            // encoding.
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }

        /// <summary>
        /// JSON Deserialization
        /// </summary>
        public static T JsonDeserialize<T>(string jsonString)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            return (T)ser.ReadObject(ms);
        }
    }
}
