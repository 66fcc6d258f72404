using System.ServiceModel;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Fetching the license key and saving it are declared as two separate calls.
    /// </summary>
    public interface IGetLicenseKeyFromCloud
    {
        /// <summary>
		/// Service call to Cloud and get License Key
		/// </summary>
		/// <returns>License Key</returns>
		string CloudCallGetLicenseKey();
        
        /// <summary>
		/// Saving license key
		/// </summary>
		/// <param name="strKey">License Key</param>
		void SaveLicenseKey(string strKey);
    }
}
