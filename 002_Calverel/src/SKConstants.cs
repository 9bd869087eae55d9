/*
 * Shared keys for the intent extras passed between the PIN and sign-in screens, plus the single
 * sign-on redirect URI and the query parameter that carries its token.
 */
namespace Calverel
{
	public class SKConstants
	{
		public const string SKPinCodeIntentArgumentTypeKey = "type";
		public const string SKPinCodeIntentArgumentIsStartKey = "is_start";
		public const string SKPinCodeIntentArgumentPageKey = "page";
		public const string SKPinCodeIntentArgumentCurrentPinKey = "current_pin";
		public const string SKPinCodeConfirmedKey = "pin_code_confirmed";
		public const string SKSingleSignOnRedirectUrlString = "com.calverel.calverel://sso/login";
		public const string SKSSORedirectUrlSSOPasswordKey = "sso_token";
	}
}
