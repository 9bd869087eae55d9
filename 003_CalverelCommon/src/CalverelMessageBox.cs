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

        public delegate DialogResult ShowBoxWithTitle(string txtMessage, string name = null, string title = "Calverel Error", string cancelButton = "Dismiss");

        public delegate DialogResult ShowBoxWithIgnore(string txtMessage, out bool ignore, bool ignoreErrors, string name = null);

        public delegate DialogResult ShowBoxWithButtons(string txtMessage, MessageBoxButtons buttons, string name = null, string yesButton = null, string cancelButton = null, string title = null);

        public static ShowBoxWithTitle showBoxWithTitle;
        public static ShowBoxWithIgnore showBoxWithIgnore;
        public static ShowBoxWithButtons showBoxWithButtons;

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
                return showBoxWithIgnore(message.Content, out ignore, true, name);
            }

            return showBoxWithTitle(message.Content, name, message.Title);
        }
    }
}
