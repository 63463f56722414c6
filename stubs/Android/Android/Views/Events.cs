/*
 * Stands in for Android.Views.KeyEvent, MotionEvent and Window of Mono.Android. The phone host
 * makes a KeyEvent with the Android constructor for a run of characters (ACTION_MULTIPLE), as a
 * hardware barcode scanner (keyboard wedge) delivers its text; MainActivity reads its action and
 * characters. MotionEvent is what the Android head's editor renderer receives as a touch listener.
 * Window is the activity's window, whose background and soft-keyboard mode MainActivity sets.
 */
using System;
using Android.Graphics.Drawables;

namespace Android.Views
{
    /// <summary>
    /// A key press, or a run of characters.
    /// </summary>
    public class KeyEvent : Java.Lang.Object
    {
        /// <summary>
        /// A run of characters (<see cref="KeyEventActions.Multiple"/>), as a keyboard-wedge
        /// scanner delivers them.
        /// </summary>
        /// <param name="time">When it happened (milliseconds since boot).</param>
        /// <param name="characters">The characters.</param>
        /// <param name="deviceId">The input device.</param>
        /// <param name="flags">Its flags.</param>
        public KeyEvent(long time, string characters, int deviceId, KeyEventFlags flags)
        {
            EventTime = time;
            Characters = characters;
            DeviceId = deviceId;
            Flags = flags;
#pragma warning disable CS0618
            Action = KeyEventActions.Multiple;
#pragma warning restore CS0618
        }

        /// <summary>What happened.</summary>
        public KeyEventActions Action { get; }

        /// <summary>The characters of a run of characters, else null.</summary>
        public string Characters { get; }

        /// <summary>When it happened.</summary>
        public long EventTime { get; }

        /// <summary>The input device.</summary>
        public int DeviceId { get; }

        /// <summary>Its flags.</summary>
        public KeyEventFlags Flags { get; }
    }

    /// <summary>
    /// What a key event is.
    /// </summary>
    public enum KeyEventActions
    {
        /// <summary>A key went down.</summary>
        Down = 0,

        /// <summary>A key went up.</summary>
        Up = 1,

        /// <summary>A run of characters or repeated keys.</summary>
        [Obsolete("deprecated")]
        Multiple = 2,
    }

    /// <summary>
    /// Flags of a key event.
    /// </summary>
    [Flags]
    public enum KeyEventFlags
    {
        /// <summary>The key woke the device.</summary>
        WokeHere = 0x1,

        /// <summary>From the soft keyboard.</summary>
        SoftKeyboard = 0x2,

        /// <summary>Keeps touch mode.</summary>
        KeepTouchMode = 0x4,

        /// <summary>From the system.</summary>
        FromSystem = 0x8,

        /// <summary>An editor action.</summary>
        EditorAction = 0x10,

        /// <summary>Cancelled.</summary>
        Canceled = 0x20,

        /// <summary>From a virtual hard key.</summary>
        VirtualHardKey = 0x40,

        /// <summary>A long press.</summary>
        LongPress = 0x80,
    }

    /// <summary>
    /// A touch event.
    /// </summary>
    public class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action)
        {
            Action = action;
        }

        /// <summary>What happened (with the pointer index in the upper bits).</summary>
        public MotionEventActions Action { get; }
    }

    /// <summary>
    /// What a touch event is.
    /// </summary>
    [Flags]
    public enum MotionEventActions
    {
        /// <summary>A finger went down.</summary>
        Down = 0,

        /// <summary>A finger went up.</summary>
        Up = 1,

        /// <summary>A finger moved.</summary>
        Move = 2,

        /// <summary>The gesture was cancelled.</summary>
        Cancel = 3,

        /// <summary>The bits of the action itself.</summary>
        Mask = 0xFF,
    }

    /// <summary>
    /// An activity's window.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        internal Window()
        {
        }

        /// <summary>Its background, or null.</summary>
        internal Drawable Background { get; private set; }

        /// <summary>How it meets the soft keyboard.</summary>
        internal SoftInput SoftInputMode { get; private set; }

        /// <summary>
        /// Sets its background.
        /// </summary>
        /// <param name="drawable">The background, or null for none.</param>
        public void SetBackgroundDrawable(Drawable drawable)
        {
            Background = drawable;
        }

        /// <summary>
        /// Sets how it meets the soft keyboard.
        /// </summary>
        /// <param name="mode">The mode.</param>
        public void SetSoftInputMode(SoftInput mode)
        {
            SoftInputMode = mode;
        }
    }

    /// <summary>
    /// How a window meets the soft keyboard.
    /// </summary>
    [Flags]
    public enum SoftInput
    {
        /// <summary>No preference.</summary>
        StateUnspecified = 0x0,

        /// <summary>Hide the keyboard when the window opens.</summary>
        StateHidden = 0x2,

        /// <summary>Shrink the window above the keyboard.</summary>
        AdjustResize = 0x10,

        /// <summary>Pan the window to keep the focus visible.</summary>
        AdjustPan = 0x20,
    }
}
