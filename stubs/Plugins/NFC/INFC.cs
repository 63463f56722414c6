/*
 * Stands in for Plugin.NFC's INFC interface and the delegates of its events (package Plugin.NFC,
 * not served here), with the members the phone UI's NFCManager calls: the availability flags, the
 * reading and publishing switches, PublishMessage and the events it subscribes to.
 */
using System;

namespace Plugin.NFC
{
    /// <summary>Handler of <see cref="INFC.OnMessageReceived"/>.</summary>
    /// <param name="tagInfo">The tag read.</param>
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    /// <summary>Handler of <see cref="INFC.OnMessagePublished"/>.</summary>
    /// <param name="tagInfo">The tag written, with the records written.</param>
    public delegate void NdefMessagePublishedEventHandler(ITagInfo tagInfo);

    /// <summary>Handler of <see cref="INFC.OnTagDiscovered"/>.</summary>
    /// <param name="tagInfo">The tag found.</param>
    /// <param name="format">Whether publishing was started to clear the tag.</param>
    public delegate void TagDiscoveredEventHandler(ITagInfo tagInfo, bool format);

    /// <summary>Handler of <see cref="INFC.OnTagListeningStatusChanged"/>.</summary>
    /// <param name="isListening">Whether the phone now listens for tags.</param>
    public delegate void TagListeningStatusChangedEventHandler(bool isListening);

    /// <summary>Handler of <see cref="INFC.OnNfcStatusChanged"/>.</summary>
    /// <param name="isEnabled">Whether NFC is now switched on.</param>
    public delegate void NfcStatusChangedEventHandler(bool isEnabled);

    /// <summary>
    /// The phone's NFC: reading tags (listening) and writing them (publishing).
    /// </summary>
    public interface INFC
    {
        /// <summary>Whether the phone has NFC.</summary>
        bool IsAvailable { get; }

        /// <summary>Whether NFC is switched on.</summary>
        bool IsEnabled { get; }

        /// <summary>Whether tags can be written.</summary>
        bool IsWritingTagSupported { get; }

        /// <summary>Raised with a tag read while listening (and not publishing).</summary>
        event NdefMessageReceivedEventHandler OnMessageReceived;

        /// <summary>Raised after <see cref="PublishMessage"/> wrote a tag.</summary>
        event NdefMessagePublishedEventHandler OnMessagePublished;

        /// <summary>Raised with a tag found while publishing; the handler writes it with <see cref="PublishMessage"/>.</summary>
        event TagDiscoveredEventHandler OnTagDiscovered;

        /// <summary>Raised when a tag leaves the antenna.</summary>
        event EventHandler OnTagDisconnected;

        /// <summary>Raised when listening starts or stops (also when the user gives up).</summary>
        event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;

        /// <summary>Raised when NFC is switched on or off.</summary>
        event NfcStatusChangedEventHandler OnNfcStatusChanged;

        /// <summary>Raised when the user closes the iOS reading sheet.</summary>
        event EventHandler OniOSReadingSessionCancelled;

        /// <summary>Starts waiting for tags to read.</summary>
        void StartListening();

        /// <summary>Stops waiting for tags to read.</summary>
        void StopListening();

        /// <summary>Starts waiting for a tag to write.</summary>
        /// <param name="clearMessage">True to clear the tag rather than write records.</param>
        void StartPublishing(bool clearMessage = false);

        /// <summary>Stops waiting for a tag to write.</summary>
        void StopPublishing();

        /// <summary>Writes <see cref="ITagInfo.Records"/> to the tag found.</summary>
        /// <param name="tagInfo">The tag from <see cref="OnTagDiscovered"/>, its records set.</param>
        /// <param name="makeReadOnly">True to lock the tag after writing.</param>
        void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false);
    }
}
