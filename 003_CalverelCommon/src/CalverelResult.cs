/*
 * Defines the integer result codes shared across the client and maps a code back to its constant
 * name by reflection. Many large values are built by HandleWebException, which joins an HTTP
 * status and a server sub-code as digits, so 40125 reads as 401 followed by 25. Small values
 * describe client-side outcomes. If two constants ever shared a value, GetMessageString would
 * return whichever one reflection listed first.
 */
using System;
using System.Reflection;

namespace Calverel.Common
{
    public class CalverelResult
    {
        public const int Success = 0;

        public const int Fail = -1;

        public const int NoPermission = 2;

        public const int InvalidFileFormat = -3;

        public const int LoggedOut = -4;

        public const int Cancel = -5;

        public const int UpdateNeeded = 6;

        public const int BreakOperation = -10;

        public const int ServerErrorCodes = 4000;

        public const int Retry = 4019;

        /// <summary>
        /// Built from status 403 and sub-code 21; when HandleWebException produces it, it also
        /// starts EnvironmentHelper.BlockDevice.
        /// </summary>
        public const int DeviceBlocked = 40321;

        public const int UserNameAlreadyExists = 40322;

        public const int TwoFactorNotActivated = 40326;

        public const int InvalidUserNameOrPassword = 4018;

        public const int TwoFactorTokenRequired = 40124;

        public const int TwoFactorInvalidToken = 40125;

        public const int TwoFactorInvalidUserNameOrPassword = 40127;

        //Single Sign On
        public const int SingleSignOnRequired = 40128;

        public const int SingleSignOnIsDisabled = 40129;

        public const int SingleSignOnInvalidToken = 40130;

        public const int SingleSignOnResetRequired = 40131;

        public const int SingleSignOnUpdateRequired = 40199;

        public const int MissingParams = 40010;

        public const int DeviceError = 50011;

        public const int UnknownUser = 40012;

        public const int AccessRequested = 40313;

        public const int AccessDenied = 40315;

        public const int UnknownSignature = 40016;

        public const int InternalServerError = 50017;

        public const int BadSignature = 40018;

        /// <summary>
        /// Equal to status 503 joined with the fixed sub-code 3, the value HandleWebException
        /// builds for an unavailable service.
        /// </summary>
        public const int CheckNetwork1 = 5033;

        /// <summary>
        /// Returned directly for name-resolution and timeout messages, not built from any status
        /// code.
        /// </summary>
        public const int CheckNetwork2 = 66669;

        public const int EmptyUserName = 100;

        public const int EmailNotValid = 101;

        public const int PasswordNotValid = 102;

        public const int EmptyPassword = 200;

        public const int General = 400;

        public const int GeneralFatal = 401;

        public const int AssociatedApp = 500;

        public const int LostCredentials = 600;

        public const int SomethingIsWrong = 700;

        public const int OfflineAccessDisabled = 701;

        public const int MountFailed = 702;

        public const int Exit = 800;

        public const int LogsSuccess = 801;

        public const int LogsFailure = 802;

        public const int FailedToInstallShellExtension = 803;

        public const int MoveToCalverelPathTooLong = 804;

        public const int MissingComponents = 805;

        public const int MoveThroughAppFailed = 806;

        public const int InitFailed = 807;

        public const int CacheInvalidated = 808;

        public const int OfflineAccessIsLimited = 809;

        public const int OfflineAccessIsTurnedOff = 810;

        /// <summary>
        /// Walks the public fields in reflection order and returns the name of the first field
        /// whose value equals result, e.g. 40124 gives "TwoFactorTokenRequired"; an unmatched code
        /// such as 40399 returns null.
        /// </summary>
        public static string GetMessageString(int result)
        {
            var t = typeof (CalverelResult);
            var info = t.GetFields();
            foreach (var fieldInfo in info)
            {
                var key = fieldInfo.Name;
                // The static constants read with a null target and come back boxed, hence the int
                // type check before comparing.
                var value = fieldInfo.GetValue(null);
                if (value is int && ((int) value) == result)
                {
                    return key;
                }
            }
            return null;
        }
    }
}
