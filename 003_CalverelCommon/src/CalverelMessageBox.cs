namespace Calverel.Common
{
    /// <summary>
    /// Message boxes that the host registers through InitLibrary.MessageBox; the three delegate
    /// types fit the host's three ShowBox overloads.
    /// </summary>
    public static class CalverelMessageBox
    {
        public enum DialogResult
        {
            None,
            OK,
            Cancel,
            Yes,
            No
        }

        public enum MessageBoxButtons
        {
            OK,
            YesNo,
            YesNoCancel
        }

        public delegate DialogResult ShowBox1(string txtMessage, string name = null, string title = "Calverel Error", string cancelButton = "Dismiss");

        public delegate DialogResult ShowBox2(string txtMessage, out bool ignore, bool ignoreErrors, string name = null);

        public delegate DialogResult ShowBox3(string txtMessage, MessageBoxButtons buttons, string name = null, string yesButton = null, string cancelButton = null, string title = null);

        public static ShowBox1 showBox1;
        public static ShowBox2 showBox2;
        public static ShowBox3 showBox3;

        /// <summary>
        /// Shows the catalogue message for a result code; with ignoreErrors the user may choose to
        /// ignore such errors.
        /// </summary>
        public static DialogResult ShowBox(int code, bool ignoreErrors, string name)
        {
            var message = CalverelMessage.MessageForResult(code);
            if (ignoreErrors)
            {
                bool ignore;
                return showBox2(message.Content, out ignore, true, name);
            }

            return showBox1(message.Content, name, message.Title);
        }
    }
}
