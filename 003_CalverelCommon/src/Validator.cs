/*
 * Validates e-mail addresses, two-factor codes and passwords on the client. Password rules come
 * from a server JSON document that SetPasswordStrength stores in a static field. Until it
 * succeeds, IsValidPassword accepts any non-null password and GetPasswordRequirementsString
 * returns null. E-mail checks first convert the domain to ASCII through DomainMapper, which
 * reports failure through a shared static flag.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calverel.Common
{
    public static class Validator
    {
        /// <summary>
        /// Written by DomainMapper during the Regex.Replace in IsValidEmail and read right after,
        /// so each call resets it first.
        /// </summary>
        static bool _invalid = false;

        static PasswordStrength _passwordStrength;

        public static void SetPasswordStrength(string strengthJson)
        {
            try
            {
                // Unparsable JSON is logged and clears the rules, which puts validation back to
                // accepting any non-null password.
                _passwordStrength = (PasswordStrength)Json.Deserialize(strengthJson, typeof(PasswordStrength));
            }
            catch (Exception ex)
            {
                CalverelLogger.Error("SetPasswordStrength", ex);
                _passwordStrength = null;
            }
        }


        public static bool IsValidEmail(string strIn)
        {
            _invalid = false;
            if (string.IsNullOrEmpty(strIn))
                return false;

            // Use IdnMapping class to convert Unicode domain names. 
            strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper);

            // A domain that IdnMapping rejects, such as one with an empty label like "b..com",
            // fails here. Otherwise the pattern, ignoring case, accepts a local part that is
            // quoted, or that starts and ends with a letter or digit and has no doubled dot. It
            // must be followed by either a bracketed IPv4 literal or dot-separated labels ending
            // in a top label of 2 to 17 letters or digits.
            if (_invalid)
                return false;

            // Return true if strIn is in valid e-mail format. 
            return Regex.IsMatch(strIn,
                   @"^(?(\"")(\""[^\""]+?\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" + @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                   RegexOptions.IgnoreCase);
        }


        public static bool IsValidPassword(string password)
        {
            if (_passwordStrength == null)
            {
                CalverelLogger.Info("IsValidPasword: _passwordStrength is null");
            }
            return IsPasswordValid(password, _passwordStrength);
        }

        public static bool IsTwoFactorTokenValid(string strIn)
        {
            if (string.IsNullOrEmpty(strIn))
                return false;

            // Exactly seven characters matching \d, which in .NET also includes non-ASCII decimal
            // digits; "1234567" passes, while "123456" and "12345678" fail.
            return Regex.IsMatch(strIn, @"^\d{7}$");
        }

        public static string GetPasswordRequirementsString()
        {
            return _passwordStrength == null ? null : _passwordStrength.ToString();
        }

        /// <summary>
        /// Group 1 is the "@" and group 2 is everything after it, which GetAscii turns into its
        /// xn-- Punycode form when it holds non-ASCII characters.
        /// </summary>
        private static string DomainMapper(Match match)
        {
            var idn = new IdnMapping();
            // IdnMapping class with default property values.
            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                _invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }

        public static void FetchPasswordStrength()
        {
            if (_passwordStrength == null)
            {
                // Does nothing once rules are held.
                APIHelper.GetPasswordStrength();
            }
        }

        private static bool IsPasswordValid(string password, PasswordStrength strength)
        {
            try
            {
                if (password == null)
                {
                    return false;
                }
                if (strength == null)
                {
                    return true;
                }
                // Length is counted in UTF-16 units. With min 8, max 0 (no upper bound), UPPER 1
                // and DIGITS 1, "Password1" has length 9, one upper, seven lower and one digit and
                // passes, while "password1" fails on UPPER.
                var valid = password.Length >= strength.min_length;
                if (strength.max_length > 0)
                {
                    valid = valid && password.Length <= strength.max_length;
                }
                var upper = 0;
                var lower = 0;
                var digit = 0;
                var punctuation = 0;
                var nonAscii = 0;
                if (valid)
                {
                    // Each character counts for the first matching class only. A symbol such as
                    // '+' or '$' is not punctuation and not above 127, so it counts nowhere, and
                    // an accented letter counts as upper or lower, not NON_ASCII.
                    foreach (var c in password)
                    {
                        if (Char.IsUpper(c))
                            upper++;
                        else if (Char.IsLower(c))
                            lower++;
                        else if (Char.IsDigit(c))
                            digit++;
                        else if (Char.IsPunctuation(c))
                            punctuation++;
                        else if (c > 127)
                            nonAscii++;
                    }
                }
                // A null complexity throws here and the catch returns false.
                return valid
                       && upper >= strength.complexity.UPPER
                       && lower >= strength.complexity.LOWER
                       && digit >= strength.complexity.DIGITS
                       && punctuation >= strength.complexity.PUNCTUATION
                       && nonAscii >= strength.complexity.NON_ASCII;
            }
            catch (Exception ex)
            {
                CalverelLogger.Error("IsPasswordValid", ex);
                return false;
            }
        }
    }
}
