/*
 * Declares fetching a license key through a remote call and saving it.
 */
using System.Security.Cryptography;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
