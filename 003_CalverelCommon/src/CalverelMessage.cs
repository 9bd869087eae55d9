/*
 * Maps numeric result codes to the title and text shown to the user. The enums give names to codes
 * that mostly alias CalverelResult values, so a code from any enum can be cast to int and looked
 * up in the same table. MessageForResult is the single lookup, and any code without an entry gets
 * a general text that shows the number.
 */
using System.Collections.Generic;

namespace Calverel.Common
{
    /// <summary>
    /// Each member keeps the CalverelResult number, so casting between the enum and int does not
    /// change the code.
    /// </summary>
    public enum CalverelErrorCode
    {
        Success = CalverelResult.Success,
        GeneralError = CalverelResult.General,
        AuthorizationFailed = CalverelResult.AccessDenied,
        DeviceBlocked = CalverelResult.DeviceBlocked
    }

    /// <summary>
    /// The texts shown for result codes, and the codes that file opening returns.
    /// </summary>
    public static class CalverelMessage
    {
        /// <summary>
        /// The catalogue hands out the same instance every time, and its fields are public. A
        /// change to a returned message therefore shows up for every later caller.
        /// </summary>
        public class Message
        {
            public string Title;
            public string Content;

            public Message(string title, string content)
            {
                Title = title;
                Content = content;
            }
        }

        /// <summary>
        /// These values equal CalverelResult codes, so OpenCalverelFile can return them next to
        /// codes from HandleWebException, and callers can compare either kind with CalverelResult
        /// constants.
        /// </summary>
        public enum CommonMessages
        {
            OK = CalverelResult.Success,
            GENERAL_SERVER_ERROR = CalverelResult.Fail,
            INVALID_SECURITY_KEY_LOCAL = CalverelResult.NoPermission
        }

        public enum SessionMessages
        {
            MISSING_USER_DETAILS = CalverelResult.LoggedOut,
            DEVICE_BLOCKED = CalverelResult.DeviceBlocked
        }

        /// <summary>
        /// The first two sit just above ServerErrorCodes. HTTP_CONNECTION_ERROR aliases
        /// CheckNetwork2, so it shows the network text.
        /// </summary>
        public enum ServerMessages
        {
            UNKNOWN_ERROR = CalverelResult.ServerErrorCodes + 1,
            RESPONSE_FORMAT_ERROR = CalverelResult.ServerErrorCodes + 2,
            HTTP_CONNECTION_ERROR = CalverelResult.CheckNetwork2
        }

        /// <summary>
        /// Also used as the title of the fallback message for unlisted codes.
        /// </summary>
        private const string ErrorTitle = "Calverel Error";
        private const string NetworkText = "Calverel could not reach the server. Please check your network connection, and try again later.";

        /// <summary>
        /// A collection initializer adds each entry with Add, so a repeated code throws when the
        /// class first loads. Every code must appear at most once. Several codes share a text, for
        /// example both network codes and both wrong-password codes.
        /// </summary>
        private static readonly Dictionary<int, Message> Messages = new Dictionary<int, Message>
        {
            { CalverelResult.EmptyUserName, new Message("Sign In Failed", "Please enter your email address.") },
            { CalverelResult.EmailNotValid, new Message("Sign In Failed", "Please enter a valid email address.") },
            { CalverelResult.EmptyPassword, new Message("Sign In Failed", "Please enter your password.") },
            { CalverelResult.InvalidUserNameOrPassword, new Message("Sign In Failed", "The email or password you entered is incorrect.") },
            { CalverelResult.TwoFactorTokenRequired, new Message("Verification Required", "Please enter the verification code sent to your phone.") },
            { CalverelResult.TwoFactorInvalidToken, new Message("Invalid Code", "The verification code you entered is invalid. Please try again.") },
            { CalverelResult.TwoFactorInvalidUserNameOrPassword, new Message("Sign In Failed", "The email or password you entered is incorrect.") },
            { CalverelResult.TwoFactorNotActivated, new Message("Verification Unavailable", "Two-step verification is not activated for this account.") },
            { CalverelResult.SingleSignOnRequired, new Message("Single Sign-On", "Your organization signs you in through its single sign-on page.") },
            { CalverelResult.SingleSignOnIsDisabled, new Message("Single Sign-On", "Single sign-on is disabled for your organization.") },
            { CalverelResult.SingleSignOnInvalidToken, new Message("Access Denied", "Single sign-on did not grant access. Please sign in again.") },
            { CalverelResult.DeviceBlocked, new Message("Device Blocked", "This device has been blocked by your administrator. Please contact your administrator.") },
            { CalverelResult.AccessDenied, new Message("Access Denied", "You do not have permission to open this file.") },
            { CalverelResult.UnknownUser, new Message(ErrorTitle, "This account does not exist.") },
            { CalverelResult.InternalServerError, new Message(ErrorTitle, "The server had a problem. Please try again later.") },
            { CalverelResult.CheckNetwork1, new Message(ErrorTitle, NetworkText) },
            { CalverelResult.CheckNetwork2, new Message(ErrorTitle, NetworkText) },
            { (int)ServerMessages.UNKNOWN_ERROR, new Message(ErrorTitle, "An unknown error occurred. Please try again.") },
            { (int)ServerMessages.RESPONSE_FORMAT_ERROR, new Message(ErrorTitle, "The server's answer could not be read. Please try again.") },
            { CalverelResult.GeneralFatal, new Message(ErrorTitle, "Calverel could not sign you in. Please try again.") }
        };

        /// <summary>
        /// The catalogue text for a code; a code without one gets a general text naming it.
        /// </summary>
        public static Message MessageForResult(int result)
        {
            // A code with no entry, such as 42, gets a new message under ErrorTitle that reads
            // "Something went wrong (error 42). Please try again."
            Message message;
            return Messages.TryGetValue(result, out message)
                ? message
                : new Message(ErrorTitle, string.Format("Something went wrong (error {0}). Please try again.", result));
        }
    }
}
