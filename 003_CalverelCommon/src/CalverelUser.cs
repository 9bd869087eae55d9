namespace Calverel.Common
{
    /// <summary>
    /// The account being signed in, registered or sent a two-factor code; the device fields
    /// default to this device.
    /// </summary>
    public class CalverelUser
    {
        public string UserName;
        public string Password;
        public string FirstName;
        public string LastName;
        public string Company;
        public string TwoFactorToken;
        public bool SingleSignOnEnabled;
        public string SingleSignOnWebPage;
        public string DeviceName = EnvironmentHelper.GetComputerName();
        public string DeviceId = OpenUDID.Value;
    }

    /// <summary>
    /// A .calverel file's header fields that a key request sends.
    /// </summary>
    public class CalverelHeader
    {
        public string FingerPrint;
        public uint Version;
    }
}
