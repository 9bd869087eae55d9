/*
 * Holds the password rules deserialized from the server JSON and renders them as a display list.
 * Validator reads the same values to check passwords. ToString adds a tab-indented, newline-ended
 * line for each positive requirement and a plural "s" when the count is above one.
 */
using System.Text;

namespace Calverel.Common
{
    class PasswordStrength
    {
        /// <summary>
        /// Zero or less adds no length line, and in Validator any length meets it.
        /// </summary>
        public int min_length { get; set; }
        /// <summary>
        /// Zero means no upper limit, both here and in Validator.
        /// </summary>
        public int max_length { get; set; }
        /// <summary>
        /// ToString reads this without a null check, so it throws when the JSON has no complexity;
        /// Validator's catch turns that case into a failed check.
        /// </summary>
        public PasswordComplexity complexity { get; set; }

        public override string ToString()
        {
            // The header is always written, so all-zero rules produce only that line. Min 8,
            // DIGITS 1 and UPPER 2 give the header, then "At least 8 characters", "At least 1
            // digit" and "At least 2 capital letters", in that order.
            var sb = new StringBuilder("Your password must have:\n");
            if (min_length > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(min_length);
                sb.Append(" characters\n");
            }
            if (max_length > 0)
            {
                sb.Append("\tAt most ");
                sb.Append(max_length);
                sb.Append(" characters\n");
            }
            if (complexity.DIGITS > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(complexity.DIGITS);
                sb.Append(" digit");
                if (complexity.DIGITS > 1)
                {
                    sb.Append("s");
                }
                sb.Append("\n");
            }

            if (complexity.UPPER > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(complexity.UPPER);
                sb.Append(" capital letter");
                if (complexity.UPPER > 1)
                {
                    sb.Append("s");
                }
                sb.Append("\n");
            }
            if (complexity.LOWER > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(complexity.LOWER);
                sb.Append(" lower case letter");
                if (complexity.LOWER > 1)
                {
                    sb.Append("s");
                }
                sb.Append("\n");
            }
            if (complexity.PUNCTUATION > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(complexity.PUNCTUATION);
                sb.Append(" punctuation mark");
                if (complexity.PUNCTUATION > 1)
                {
                    sb.Append("s");
                }
                sb.Append("\n");
            }
            if (complexity.NON_ASCII > 0)
            {
                sb.Append("\tAt least ");
                sb.Append(complexity.NON_ASCII);
                sb.Append(" non ASCII character");
                if (complexity.NON_ASCII > 1)
                {
                    sb.Append("s");
                }
                sb.Append("\n");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Minimum counts per class, compared by Validator with classes taken from Char.IsUpper,
    /// IsLower, IsDigit, IsPunctuation and codes above 127, each character counted once.
    /// </summary>
    class PasswordComplexity
    {
        public int DIGITS { get; set; }
        public int UPPER { get; set; }
        public int LOWER { get; set; }
        public int NON_ASCII { get; set; }
        public int PUNCTUATION { get; set; }
    }
}
