using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// An extension that the power pack pages call with a parameter string; it answers with its own data contract as JSON
    /// </summary>
    [DataContract]
    public abstract class POExtension : JSONserializable
    {
        /// <summary>
        /// Returns the JSON string that the plugin puts into the Result output parameter. strParams
        /// is null when the caller sent no Params.
        /// </summary>
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        /// <summary>
        /// Reads key=value pairs joined by '&amp;', the values URL-escaped
        /// </summary>
        protected Dictionary<string, string> ParseInput(string strParams)
        {
            Dictionary<string, string> retv = new Dictionary<string, string>();
            // Example: "id=7&name=a%20b&flag" gives id="7", name="a b" and flag="". Empty pieces
            // from "&&" are skipped, and a repeated key keeps its last value.
            foreach (string pair in strParams.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits, so "a=b=c" gives key "a" with value "b=c". A '+' is
                // not turned into a space.
                int index = pair.IndexOf('=');
                if (index < 0)
                {
                    retv[Uri.UnescapeDataString(pair)] = string.Empty;
                }
                else
                {
                    retv[Uri.UnescapeDataString(pair.Substring(0, index))] = Uri.UnescapeDataString(pair.Substring(index + 1));
                }
            }
            return retv;
        }
    }

    public class POExtensionException : Exception
    {
        public POExtensionException(string message) : base(message) { }
    }
}
