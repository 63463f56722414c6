/*
 * Stands in for the phone's hardware and its user: the camera that scans a barcode, the gallery and
 * file pickers, the NFC antenna, the GPS receiver and the network state. Every plugin stand-in of
 * this project (ZXing.Net.Mobile.Forms, Plugin.NFC, Plugin.Connectivity and the device half of
 * Xamarin.Essentials) goes through this class, and the phone host (stubs/AndroidHost) drives it:
 * it sees a request in Pending (or through Requested), answers it with Answer or drops it with
 * Cancel, and sets Location and IsConnected.
 *
 * One request is pending at a time, as a phone shows one camera or picker at a time: a new request
 * completes an older one still pending with null.
 */
using System;
using System.Threading.Tasks;

namespace Stubs
{
    /// <summary>
    /// A question the app put to the phone: what it wants (a kind such as "scan", "nfc", "photo",
    /// "video" or "file") and a text saying what the user is asked to do.
    /// </summary>
    public sealed class PhoneRequest
    {
        internal PhoneRequest(string kind, string prompt)
        {
            Kind = kind;
            Prompt = prompt;
        }

        /// <summary>
        /// What the app asks for: "scan" (a barcode text), "nfc" (a tag), "photo", "video" or
        /// "file" (a file path), "result" (the answer of another app).
        /// </summary>
        public string Kind { get; }

        /// <summary>
        /// What the user is asked to do, e.g. "Take a photo with the camera".
        /// </summary>
        public string Prompt { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return Kind + ": " + Prompt;
        }
    }

    /// <summary>
    /// The phone as the plugin stand-ins see it: requests to the user (camera, pickers, NFC),
    /// the location and the network state.
    /// </summary>
    public static class Phone
    {
        static readonly object gate = new object();
        static PhoneRequest pending;
        static TaskCompletionSource<string> pendingCompletion;
        static bool isConnected = true;

        /// <summary>
        /// Raised when the app puts a new request to the phone (on the thread that asked).
        /// </summary>
        public static event Action<PhoneRequest> Requested;

        /// <summary>
        /// Raised with the new value when <see cref="IsConnected"/> changes.
        /// </summary>
        public static event Action<bool> ConnectivityChanged;

        /// <summary>
        /// Raised when the phone does something outside the app at the app's request (starts
        /// another app, shows a chooser or a notification, fills the clipboard, prints), with a
        /// line saying what; the host shows it.
        /// </summary>
        public static event Action<string> Shown;

        /// <summary>
        /// The phone does something outside the app: the host is told what.
        /// </summary>
        public static void Show(string what)
        {
            Shown?.Invoke(what);
        }

        /// <summary>
        /// The request waiting for an answer, or null when none is.
        /// </summary>
        public static PhoneRequest Pending
        {
            get
            {
                lock (gate)
                {
                    return pending;
                }
            }
        }

        /// <summary>
        /// The position the GPS receiver reports, or null when location is off.
        /// </summary>
        public static (double Latitude, double Longitude)? Location { get; set; }

        /// <summary>
        /// Whether the phone has a network connection; true unless the host says otherwise.
        /// Setting a different value raises <see cref="ConnectivityChanged"/>.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                if (isConnected == value)
                {
                    return;
                }
                isConnected = value;
                ConnectivityChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Puts a request to the phone. The returned task completes with the host's answer, or with
        /// null when the request is cancelled or replaced by a newer one. Its continuations never
        /// run inside <see cref="Answer"/> or <see cref="Cancel"/>, so the host may answer from the
        /// UI thread.
        /// </summary>
        /// <param name="kind">What is asked for: "scan", "nfc", "photo", "video" or "file".</param>
        /// <param name="prompt">What the user is asked to do.</param>
        public static Task<string> Ask(string kind, string prompt)
        {
            if (kind == null)
            {
                throw new ArgumentNullException(nameof(kind));
            }

            var request = new PhoneRequest(kind, prompt ?? string.Empty);
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<string> replaced;
            lock (gate)
            {
                replaced = pendingCompletion;
                pending = request;
                pendingCompletion = completion;
            }

            replaced?.TrySetResult(null);
            Requested?.Invoke(request);
            return completion.Task;
        }

        /// <summary>
        /// Answers the pending request if it is of the given kind.
        /// </summary>
        /// <param name="kind">The kind the host answers (compared without regard to case).</param>
        /// <param name="value">The answer: a barcode text, a tag text or a file path.</param>
        /// <returns>False when no request of that kind is pending.</returns>
        public static bool Answer(string kind, string value)
        {
            TaskCompletionSource<string> completion;
            lock (gate)
            {
                if (pending == null || !string.Equals(pending.Kind, kind, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                completion = pendingCompletion;
                pending = null;
                pendingCompletion = null;
            }

            completion.TrySetResult(value);
            return true;
        }

        /// <summary>
        /// Drops the pending request, if any, as a user pressing back in a camera or picker would:
        /// its task completes with null.
        /// </summary>
        public static void Cancel()
        {
            TaskCompletionSource<string> completion;
            lock (gate)
            {
                completion = pendingCompletion;
                pending = null;
                pendingCompletion = null;
            }

            completion?.TrySetResult(null);
        }

        /// <summary>
        /// Withdraws a request the app itself no longer needs (the scanner page was left, NFC
        /// listening stopped): completes it with null if it is still the pending one.
        /// </summary>
        /// <param name="request">The task <see cref="Ask"/> returned.</param>
        /// <returns>True when the request was still pending.</returns>
        internal static bool Withdraw(Task<string> request)
        {
            TaskCompletionSource<string> completion;
            lock (gate)
            {
                if (pendingCompletion == null || pendingCompletion.Task != request)
                {
                    return false;
                }
                completion = pendingCompletion;
                pending = null;
                pendingCompletion = null;
            }

            completion.TrySetResult(null);
            return true;
        }
    }
}
