// Stand-in for Mono.Android's Android.Views, Android.Widget and Android.Text classes that the app
// calls. Views keep their state; the device types into them, clicks them and prints them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;

namespace Android.Views
{
    public enum WindowFeatures
    {
        NoTitle = 1
    }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1
    }

    public enum Keycode
    {
        Enter = 66
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Focusable { get; set; } = true;

        public ViewStates Visibility { get; set; }

        public Android.OS.IBinder WindowToken { get; } = new Android.OS.Binder();

        /// <summary>The views inside this one, for the layouts that hold others.</summary>
        public List<View> Children { get; } = new List<View>();

        public event EventHandler<KeyEventArgs> KeyPress;

        public bool RequestFocus()
        {
            DeviceHost.Focus(this);
            return true;
        }

        /// <summary>The device presses a key in this view.</summary>
        public bool DispatchKeyEvent(KeyEvent e)
        {
            var args = new KeyEventArgs(true, e.KeyCode, e);
            KeyPress?.Invoke(this, args);
            return args.Handled;
        }

        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e)
            {
                Handled = handled;
                KeyCode = keyCode;
                Event = e;
            }

            public bool Handled { get; set; }

            public Keycode KeyCode { get; }

            public KeyEvent Event { get; }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        NotAlways = 2
    }

    /// <summary>The device has no soft keyboard on screen, so there is nothing to hide.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => windowToken != null;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        TextVariationPassword = 0x80
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        private string text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        /// <summary>As on Android, every change of the text, by the user or by code, raises AfterTextChanged.</summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                AfterTextChanged?.Invoke(this, new Android.Text.AfterTextChangedEventArgs());
            }
        }

        public string Hint { get; set; }

        public Android.Text.InputTypes InputType { get; set; }

        public event EventHandler<Android.Text.AfterTextChangedEventArgs> AfterTextChanged;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public event EventHandler Click;

        /// <summary>The device's tap; a disabled button takes none.</summary>
        public bool PerformClick()
        {
            if (!Enabled || Click == null)
            {
                return false;
            }
            Click(this, EventArgs.Empty);
            return true;
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }
}
