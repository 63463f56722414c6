/*
 * Wraps the Plugin.NFC API as one shared instance that turns its event callbacks into awaitable
 * read and write operations. ReadTag and WriteRecordsToTag each store a fresh
 * TaskCompletionSource, start listening or publishing, and await it. The plugin's event handlers
 * complete the pending source with the tag, with true once a message is published, or with null or
 * false when the iOS session is cancelled, NFC is disabled or listening stops. Each handler clears
 * the field after completing it. Listening and publishing are stopped on the main thread after the
 * await returns.
 */
using System;
using System.Threading.Tasks;
using Plugin.NFC;
using Xamarin.Forms;

namespace FENDANIA
{
	public class NFCManager
	{
		public static NFCManager Instance { get; private set; } = new NFCManager();

		TaskCompletionSource<ITagInfo> readingCompletion;
		TaskCompletionSource<bool> writeCompletion;
		Plugin.NFC.NFCNdefRecord[] pendingPublishRecord;

		private NFCManager()
		{
			// Handlers are attached only where the plugin reports NFC support.
			if (CrossNFC.IsSupported) {
				CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;
				CrossNFC.Current.OnMessagePublished += Current_OnMessagePublished;
				CrossNFC.Current.OnTagDiscovered += Current_OnTagDiscovered;
				CrossNFC.Current.OnTagDisconnected += Current_OnTagDisconnected;
				CrossNFC.Current.OnTagListeningStatusChanged += Current_OnTagListeningStatusChanged;
				CrossNFC.Current.OnNfcStatusChanged += Current_OnNfcStatusChanged;
				CrossNFC.Current.OniOSReadingSessionCancelled += Current_OniOSReadingSessionCancelled;
			}
		}

		private void Current_OnTagDisconnected(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// True only when NFC is supported, present on the device and switched on.
		/// </summary>
		public bool IsAvailable => CrossNFC.IsSupported && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled;

		private void Current_OniOSReadingSessionCancelled(object sender, EventArgs e)
		{
			readingCompletion?.SetResult(null);
			readingCompletion = null;

			writeCompletion?.SetResult(false);
			writeCompletion = null;
		}

		private void Current_OnNfcStatusChanged(bool isEnabled)
		{
			if (!isEnabled)
			{
				readingCompletion?.SetResult(null);
				readingCompletion = null;

				writeCompletion?.SetResult(false);
				writeCompletion = null;
			}
		}

		private void Current_OnTagListeningStatusChanged(bool isListening)
		{
			if (!isListening)
			{
				readingCompletion?.SetResult(null);
				readingCompletion = null;

				writeCompletion?.SetResult(false);
				writeCompletion = null;
			}
		}

		private void Current_OnTagDiscovered(ITagInfo tagInfo, bool format)
		{
			if (!CrossNFC.Current.IsWritingTagSupported)
				return;

			// A write is carried out here: when records are waiting, the discovered tag receives
			// them and is published. Success is then reported through OnMessagePublished.
			if (pendingPublishRecord != null)
			{
				tagInfo.Records = pendingPublishRecord;
				CrossNFC.Current.PublishMessage(tagInfo, false);
			}
		}

		private void Current_OnMessagePublished(ITagInfo tagInfo)
		{
			writeCompletion?.SetResult(true);
			writeCompletion = null;
		}

		private void Current_OnMessageReceived(ITagInfo tagInfo)
		{
			readingCompletion?.SetResult(tagInfo);
			readingCompletion = null;
		}

		public async Task<ITagInfo> ReadTag()
		{
			readingCompletion = new TaskCompletionSource<ITagInfo>();

			CrossNFC.Current.StartListening();

			var result = await readingCompletion.Task;

			Device.BeginInvokeOnMainThread(() =>
			{
				CrossNFC.Current.StopListening();
			});

			return result;
		}

		public async Task<bool> WriteRecordsToTag(NFCNdefRecord[] records)
		{
			writeCompletion = new TaskCompletionSource<bool>();
			pendingPublishRecord = records;

			// On Android, listening is also started so that tags are discovered and the pending
			// records can be written from the discovery handler.
			if (Device.RuntimePlatform == "Android")
			{
				CrossNFC.Current.StartListening();
			}
			CrossNFC.Current.StartPublishing(false);

			var result = await writeCompletion.Task;

			Device.BeginInvokeOnMainThread(() =>
			{
				CrossNFC.Current.StopPublishing();
				if (Device.RuntimePlatform == "Android")
				{
					CrossNFC.Current.StopListening();
				}
			});


			return result;
		}
	}
}
