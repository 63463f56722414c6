/*
 * Stands in for Android.Content.ClipboardManager and ClipData of Mono.Android: the phone's
 * clipboard, which the Android head's ClipboardService fills and reads with plain text. It keeps
 * the clip; when the app fills it, the host is told "clipboard: " and the text through
 * Stubs.Phone.Show.
 */
using Stubs;

namespace Android.Content
{
    /// <summary>
    /// The phone's clipboard (the <see cref="Context.ClipboardService"/> system service).
    /// </summary>
    public class ClipboardManager : Java.Lang.Object
    {
        ClipData primaryClip;

        internal ClipboardManager()
        {
        }

        /// <summary>
        /// The clip on the clipboard, or null. Setting it tells the host "clipboard: " and the
        /// clip's first text.
        /// </summary>
        public ClipData PrimaryClip
        {
            get
            {
                return primaryClip;
            }
            set
            {
                primaryClip = value;
                var text = value != null && value.ItemCount > 0 ? value.GetItemAt(0).Text : string.Empty;
                Phone.Show("clipboard: " + text);
            }
        }

        /// <summary>
        /// Whether the clipboard holds a clip.
        /// </summary>
        public bool HasPrimaryClip => primaryClip != null;
    }

    /// <summary>
    /// What is copied to the clipboard: a label and one item of text.
    /// </summary>
    public class ClipData : Java.Lang.Object
    {
        readonly Item item;

        ClipData(string label, Item item)
        {
            Label = label;
            this.item = item;
        }

        /// <summary>
        /// The clip's label (for the user, not the content).
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// The number of items: always one.
        /// </summary>
        public int ItemCount => 1;

        /// <summary>
        /// A clip of plain text.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <param name="text">The text.</param>
        public static ClipData NewPlainText(string label, string text)
        {
            return new ClipData(label, new Item(text));
        }

        /// <summary>
        /// The item at an index (only 0 is valid).
        /// </summary>
        /// <param name="index">The index.</param>
        public Item GetItemAt(int index)
        {
            if (index != 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }
            return item;
        }

        /// <summary>
        /// One item of a clip.
        /// </summary>
        public class Item : Java.Lang.Object
        {
            internal Item(string text)
            {
                Text = text;
            }

            /// <summary>
            /// The item's text.
            /// </summary>
            public string Text { get; }

            /// <summary>
            /// The item as text (here always its text).
            /// </summary>
            /// <param name="context">The context that reads the clip.</param>
            public string CoerceToText(Context context)
            {
                return Text ?? string.Empty;
            }
        }
    }
}
