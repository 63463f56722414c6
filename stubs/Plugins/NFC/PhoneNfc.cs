/*
 * The NFC of this project's phone, behind the Plugin.NFC stand-in: instead of an antenna it asks
 * the phone host (Stubs.Phone, kind "nfc") for a tag while it listens or publishes. As on Android,
 * the tag comes as an intent handed to the activity's OnNewIntent, which passes it to
 * CrossNFC.OnNewIntent; its text names the tag and answers the question. A tag this phone has
 * written keeps the records written to it, so reading it again gives them back; any other tag
 * holds one Mime "text/plain" record with the text in UTF-8.
 *
 * As Plugin.NFC does on Android, a tag found while publishing is raised as OnTagDiscovered (the
 * handler then calls PublishMessage, which writes it and raises OnMessagePublished), and a tag
 * found while only listening is raised as OnMessageReceived. One tag is asked for per start of
 * listening or publishing. When the host cancels the question, listening and publishing stop and
 * OnTagListeningStatusChanged(false) is raised. Events are raised on the context that started
 * listening or publishing (the UI thread).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Stubs;

namespace Plugin.NFC
{
    /// <summary>
    /// The phone's NFC, played by the phone host.
    /// </summary>
    internal sealed class PhoneNfc : INFC
    {
        const string ReadPrompt = "Hold an NFC tag to the phone to read it";
        const string WritePrompt = "Hold an NFC tag to the phone to write it";

        readonly Dictionary<string, NFCNdefRecord[]> writtenTags = new Dictionary<string, NFCNdefRecord[]>(StringComparer.Ordinal);
        bool listening;
        bool publishing;
        bool clearOnPublish;
        bool waitingForTag;
        Task<string> request;
        string requestPrompt;

        public bool IsAvailable => true;

        public bool IsEnabled => true;

        public bool IsWritingTagSupported => true;

        public event NdefMessageReceivedEventHandler OnMessageReceived;

        public event NdefMessagePublishedEventHandler OnMessagePublished;

        public event TagDiscoveredEventHandler OnTagDiscovered;

        public event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;

#pragma warning disable CS0067 // The phone host neither takes a tag away nor switches NFC off, and this is no iPhone.
        public event EventHandler OnTagDisconnected;

        public event NfcStatusChangedEventHandler OnNfcStatusChanged;

        public event EventHandler OniOSReadingSessionCancelled;
#pragma warning restore CS0067

        public void StartListening()
        {
            waitingForTag = true;
            if (!listening)
            {
                listening = true;
                OnTagListeningStatusChanged?.Invoke(true);
            }
            UpdateRequest();
        }

        public void StopListening()
        {
            if (!listening)
            {
                return;
            }
            listening = false;
            UpdateRequest();
            OnTagListeningStatusChanged?.Invoke(false);
        }

        public void StartPublishing(bool clearMessage = false)
        {
            waitingForTag = true;
            publishing = true;
            clearOnPublish = clearMessage;
            UpdateRequest();
        }

        public void StopPublishing()
        {
            if (!publishing)
            {
                return;
            }
            publishing = false;
            UpdateRequest();
        }

        public void PublishMessage(ITagInfo tagInfo, bool makeReadOnly = false)
        {
            if (tagInfo == null)
            {
                throw new ArgumentNullException(nameof(tagInfo));
            }
            if (!(tagInfo is PhoneTag tag))
            {
                throw new ArgumentException("The tag was not found by this phone.", nameof(tagInfo));
            }

            NFCNdefRecord[] written = clearOnPublish ? new NFCNdefRecord[0] : Copy(tag.Records);
            writtenTags[tag.Name] = written;
            tag.Records = Copy(written);
            OnMessagePublished?.Invoke(tag);
        }

        /// <summary>
        /// The activity is in the foreground again, where Plugin.NFC listens again after a pause.
        /// The question for a tag stays put through a pause here: nothing to do.
        /// </summary>
        internal void HandleOnResume()
        {
        }

        /// <summary>
        /// A tag the activity was handed: it answers the question for a tag, if the phone asks one.
        /// </summary>
        /// <param name="name">The tag's name.</param>
        internal void HandleNewIntent(string name)
        {
            Phone.Answer("nfc", name);
        }

        /// <summary>
        /// Puts the question for a tag to the phone, changes its prompt, or withdraws it, as the
        /// listening and publishing state asks.
        /// </summary>
        void UpdateRequest()
        {
            string wanted = !waitingForTag ? null : publishing ? WritePrompt : listening ? ReadPrompt : null;
            if (wanted == null)
            {
                waitingForTag = false;
            }
            if (request != null && requestPrompt == wanted)
            {
                return;
            }

            if (request != null)
            {
                Task<string> old = request;
                request = null;
                Phone.Withdraw(old);
            }
            if (wanted != null)
            {
                requestPrompt = wanted;
                request = Phone.Ask("nfc", wanted);
                WaitForTag(request);
            }
        }

        async void WaitForTag(Task<string> asked)
        {
            string answer = await asked;
            if (request != asked)
            {
                // Withdrawn or replaced by a question with another prompt.
                return;
            }
            request = null;
            waitingForTag = false;

            if (answer == null)
            {
                // The user gave up: the phone stops looking for tags.
                listening = false;
                publishing = false;
                OnTagListeningStatusChanged?.Invoke(false);
                return;
            }

            PhoneTag tag = FindTag(answer);
            if (publishing)
            {
                OnTagDiscovered?.Invoke(tag, clearOnPublish);
            }
            else if (listening)
            {
                OnMessageReceived?.Invoke(tag);
            }
        }

        /// <summary>
        /// The tag the host named: one written earlier, or a new one holding the text.
        /// </summary>
        PhoneTag FindTag(string name)
        {
            if (writtenTags.TryGetValue(name, out NFCNdefRecord[] records))
            {
                return new PhoneTag(name, Copy(records));
            }
            return new PhoneTag(name, new[]
            {
                new NFCNdefRecord
                {
                    TypeFormat = NFCNdefTypeFormat.Mime,
                    MimeType = "text/plain",
                    Payload = Encoding.UTF8.GetBytes(name)
                }
            });
        }

        static NFCNdefRecord[] Copy(NFCNdefRecord[] records)
        {
            return (records ?? new NFCNdefRecord[0])
                .Where(r => r != null)
                .Select(r => new NFCNdefRecord
                {
                    TypeFormat = r.TypeFormat,
                    MimeType = r.MimeType,
                    Payload = (byte[])r.Payload?.Clone()
                })
                .ToArray();
        }

        /// <summary>
        /// A tag near the phone.
        /// </summary>
        sealed class PhoneTag : ITagInfo
        {
            public PhoneTag(string name, NFCNdefRecord[] records)
            {
                Name = name;
                Records = records;
            }

            /// <summary>
            /// What the host called the tag; the key of what was written to it.
            /// </summary>
            public string Name { get; }

            public NFCNdefRecord[] Records { get; set; }
        }
    }
}
