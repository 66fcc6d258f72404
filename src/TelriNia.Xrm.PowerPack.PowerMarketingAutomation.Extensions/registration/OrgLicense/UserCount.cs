/*
 * Builds an encrypted report of the organization's active user count for the registration service.
 * Timestamp, feature code, organization id, organization name and count are joined with
 * underscores. The joined string is encoded as UTF-16, RSA-encrypted block by block with PKCS#1
 * padding under an embedded public key, and returned as Base64.
 */
using System;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Math;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public class UserCount
    {
        public UserCount()
        {
        }

        private const string s_strEncryptionPublicKeyBase64 = "MIIBCgKCAQEAvaVKxDPnxsdIhRj1S1etJi/4QfCGOZphdZNNYDuV6Wfbyx72H4BaZk75td3ty5dqmhcJRL4b6qVHEupaC5TJK0Le3OXc1whGh3h0zIsRmuQ+YWlpFzevsOpG06TFHdMlyAvmh47tVd5K+E4zneNIdthQmkUhYeP8Of0XCRtIoap5/cKbWvgi3KU/LWyMeRlVSjoqyFu9QdEY3MFe/3ISMptEq7MYwK9faTL1BkpgyccmTw6i8t56HAgQP+7IrKCQr7T2eCek8n3hRXZuGfLGNgA7XvoT8nbMJWLysbFWt85tNE36u3xLARYOBzl6wQMgXRJZNHSxo6qRXxI4nQzHYwIDAQAB";
        /// <summary>
        /// Public RSA key built from an embedded modulus and exponent, each read as an unsigned
        /// big-endian integer (sign argument 1).
        /// </summary>
        static internal readonly RsaKeyParameters s_kpEncrption = new RsaKeyParameters(false,  // not a private key
                    new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(s_strEncryptionPublicKeyBase64)),
                    new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String("Aw==")));

        static public string GetEncryptedCount(OrgFeatureInfo ofinfo, IOrganizationService svcAdmin)
        {
            // Underscores are stripped because the underscore separates the fields of the joined
            // string.
            string strOrgName = ofinfo.UniqueOrgName.Replace("_", "");

            // ToBinary packs the UTC time and its kind into a long, so each report carries a
            // distinct leading value.
            string strSerialInput = DateTime.UtcNow.ToBinary().ToString() + "_" +
                                        ofinfo.FeatureCode + "_" +
                                        ofinfo.OrgId.ToString() + "_" +
                                        strOrgName + "_" +
                                        GetCount(svcAdmin).ToString();

            UnicodeEncoding bytConverter = new UnicodeEncoding();
            byte[] inputData = bytConverter.GetBytes(strSerialInput);

            IAsymmetricBlockCipher eng = new Pkcs1Encoding(new RsaEngine());
            eng.Init(true, s_kpEncrption);

            int inpBlockSize = eng.GetInputBlockSize();
            int outBlockSize = eng.GetOutputBlockSize();

            List<byte> enBytes = new List<byte>();
            // The input is cut into chunks of at most the input block size. Example: with an input
            // block of 245 bytes and 300 bytes of data, the chunks are 245 and 55 bytes, and each
            // yields one full output block.
            for (int i = 0; i < inputData.Length; i += inpBlockSize)
            {
                int inCount = Math.Min(inpBlockSize, inputData.Length - i);
                byte[] chunk = eng.ProcessBlock(inputData, i, inCount);
                // Every ciphertext block must be exactly the output block size, so the
                // concatenated bytes split back evenly into blocks.
                if (chunk.Length != outBlockSize)
                {
                    throw new Exception("Unexpected encrypted length");
                }
                enBytes.AddRange(chunk);
            }
            return Convert.ToBase64String(enBytes.ToArray());
        }

        public static int GetCount(IOrganizationService svcAdmin)
        {
            RetrieveOrganizationResourcesRequest req = new RetrieveOrganizationResourcesRequest();
            // Asks the organization for its resource figures; only the current number of active
            // users is returned.
            RetrieveOrganizationResourcesResponse resp = (RetrieveOrganizationResourcesResponse)svcAdmin.Execute(req);

            return resp.OrganizationResources.CurrentNumberOfActiveUsers;
        }
    }
}
