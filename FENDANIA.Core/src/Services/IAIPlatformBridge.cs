/*
 * What the AI assistant needs from the platform it runs on (the phone app or the web front end):
 * the prompt text shipped with the app, a snapshot of the device and culture, the composers for
 * e-mail, SMS and calls, and the user's confirmation before the assistant writes to QI.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.Services
{
    /// <summary>
    /// Platform services the <see cref="AIChatEngine"/> calls. The composer members return the
    /// text handed back to the model as the tool's result.
    /// </summary>
    public interface IAIPlatformBridge
    {
        /// <summary>
        /// The platform's own system prompt, put before the server's AISystemPrompt; empty when
        /// there is none.
        /// </summary>
        Task<string> LoadSuperSystemPromptAsync();

        /// <summary>
        /// Device, app, culture, network and location readings; members that cannot be read stay
        /// null.
        /// </summary>
        Task<AIRuntimeContext> GetRuntimeContextAsync(CancellationToken ct = default);

        /// <summary>
        /// Opens the e-mail composer prefilled for the recipients; the user still sends it.
        /// </summary>
        Task<string> ComposeEmailAsync(IList<string> to, string subject, string body);

        /// <summary>
        /// Opens the SMS composer prefilled for the numbers; the user still sends it.
        /// </summary>
        Task<string> ComposeSmsAsync(IList<string> to, string body);

        /// <summary>
        /// Opens the phone dialer with the number; the user still places the call.
        /// </summary>
        string OpenPhoneDialer(string to);

        /// <summary>
        /// Asks the user to allow the write; true only when the user agreed.
        /// </summary>
        Task<bool> ConfirmWriteAsync(WriteConfirmationRequest request);
    }
}
