/*
 * Static hook for handing an encryption key to host code; null until assigned.
 */
namespace Calverel.Common
{
    public class CalverelDataProtection
    {
        #region Delegates
        public delegate void EncryptionDelegate(string encryptionKey);

        public static EncryptionDelegate SetEncryptionKey = null;

        #endregion

    }
}
