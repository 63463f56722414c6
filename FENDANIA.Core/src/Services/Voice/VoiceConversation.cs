using System;
using System.Threading;
using System.Threading.Tasks;
using CorePCL;

namespace FENDANIA.Services.Voice
{
    /// <summary>
    /// A hands-free conversation that runs on its own and ends on its own - used for screens with no
    /// chat to switch on. It listens, asks, speaks the answer and listens again until it is
    /// stopped, hears a stop phrase or hears nothing twice in a row.
    /// </summary>
    public sealed class VoiceConversation
    {
        /// <summary>Two nothings in a row end the hands-free loop.</summary>
        public const int MaxEmptyListens = 2;

        /// <summary>An answer's speech cap, since hearing a wall of text is worse than reading it.</summary>
        public const int MaxSpeechChars = 300;

        /// <summary>
        /// At most one progress phrase per this span. A call burst can be five announcements
        /// long; hearing all of them adds speech that says the same thing twice and makes the
        /// listener mark time.
        /// </summary>
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(3);

        private readonly ISpeechInput _input;
        private readonly ISpeechOutput _output;
        private readonly Func<string, CancellationToken, Task<string>> _ask;
        private readonly Func<string, string> _text;
        private readonly string _recordLinkLabel;
        private readonly Func<DateTime> _now;
        private readonly ISpeechCues _cues;
        private readonly object _gate = new object();

        // Disposed by End(); Stop() and Interrupt() tolerate a disposed source.
        private CancellationTokenSource _session;
        private CancellationTokenSource _speech;

        public VoiceConversation(ISpeechInput input, ISpeechOutput output,
            Func<string, CancellationToken, Task<string>> ask, Func<string, string> text,
            string recordLinkLabel, Func<DateTime> now = null, ISpeechCues cues = null)
        {
            _input = input ?? throw new ArgumentNullException(nameof(input));
            _output = output ?? throw new ArgumentNullException(nameof(output));
            _ask = ask ?? throw new ArgumentNullException(nameof(ask));
            _text = text ?? throw new ArgumentNullException(nameof(text));
            _recordLinkLabel = recordLinkLabel;
            _now = now ?? (() => DateTime.UtcNow);
            _cues = cues;
        }

        public VoiceState State { get; private set; }

        /// <summary>The live transcription while listening; the spoken text while speaking.</summary>
        public string PartialText { get; private set; } = string.Empty;

        public bool IsActive => State != VoiceState.Off;

        /// <summary>Raised whenever the state or the partial text changes.</summary>
        public event Action Changed;

        /// <summary>Completes when the conversation ends for any reason (cancel, two silent turns).</summary>
        public Task Completion { get; private set; } = Task.CompletedTask;

        /// <summary>Requests microphone permission, then begins listening. Returns false when
        /// permission is not granted.</summary>
        public async Task<bool> StartAsync()
        {
            if (IsActive) return true;

            // The conversation's own token source, disposed at End().
            var session = new CancellationTokenSource();
            _session = session;
            SetState(VoiceState.Listening, string.Empty);

            bool granted;
            try { granted = await _input.RequestPermissionAsync(session.Token); }
            catch (Exception e)
            {
                Log.WriteLine("[VoiceConversation] Permission request failed: " + e.Message);
                granted = false;
            }

            if (!granted || session.IsCancellationRequested)
            {
                End(session);
                return granted;
            }

            Completion = RunAsync(session);
            return true;
        }

        /// <summary>Stops the conversation.</summary>
        public void Stop()
        {
            try { _session?.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Stops the conversation's own speech and goes back to listening.</summary>
        public void Interrupt()
        {
            if (State != VoiceState.Speaking) return;
            try { _speech?.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Speaks one progress phrase from the burst the conversation is waiting on. Quiet by
        /// design: at most one phrase per <see cref="ProgressInterval"/>, and never a second voice,
        /// so the answer behind it loses nothing.
        /// </summary>
        public void ReportProgress(string phrase)
        {
            var session = _session;
            if (session == null || State != VoiceState.Thinking || string.IsNullOrWhiteSpace(phrase)) return;

            CancellationToken ct;
            try { ct = session.Token; } catch (ObjectDisposedException) { return; }

            lock (_gate)
            {
                var now = _now();
                if (!_progressSpeech.IsCompleted || phrase == _lastProgress
                    || now - _lastProgressAt < ProgressInterval) return;

                _lastProgress = phrase;
                _lastProgressAt = now;
                _progressSpeech = SpeakQuietlyAsync(phrase, ct);
            }
        }

        private string _lastProgress;
        private DateTime _lastProgressAt = DateTime.MinValue;

        // Completed means the channel is free for the next phrase; a phrase arriving while one is
        // still being spoken is dropped, which the interval throttles in practice and this makes a
        // guarantee.
        private Task _progressSpeech = Task.CompletedTask;

        private async Task RunAsync(CancellationTokenSource session)
        {
            var ct = session.Token;
            var emptyListens = 0;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    SetState(VoiceState.Listening, string.Empty);
                    await PlayCueAsync(SpeechCue.ListenStart, ct);
                    var heard = await _input.ListenAsync(
                        p => { if (!ct.IsCancellationRequested && State == VoiceState.Listening) SetState(VoiceState.Listening, p ?? string.Empty); },
                        ct);
                    heard = heard?.Trim();
                    ct.ThrowIfCancellationRequested();
                    await PlayCueAsync(SpeechCue.ListenEnd, ct); // every path out of listening

                    if (string.IsNullOrEmpty(heard))
                    {
                        // Silent turns in a row end the hands-free loop rather than spinning forever.
                        if (++emptyListens >= MaxEmptyListens) break;
                        continue;
                    }
                    emptyListens = 0;

                    if (IsStopPhrase(heard)) break;

                    lock (_gate) { _lastProgress = null; _lastProgressAt = DateTime.MinValue; }
                    SetState(VoiceState.Thinking, heard);
                    string answer;
                    try { answer = await _ask(heard, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e)
                    {
                        Log.WriteLine("[VoiceConversation] Ask failed: " + e.Message);
                        answer = _text("AIVoiceError");
                    }

                    ct.ThrowIfCancellationRequested();
                    // Whatever progress phrase is still being spoken ends here, before the answer
                    // starts, so the two never overlap.
                    await _progressSpeech;
                    await SpeakAnswerAsync(answer, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Log.WriteLine($"[VoiceConversation] Loop failed: {e}");
            }
            finally
            {
                End(session);
            }
        }

        private async Task PlayCueAsync(SpeechCue cue, CancellationToken ct)
        {
            if (_cues == null) return;

            try { await _cues.PlayAsync(cue, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { Log.WriteLine($"[VoiceConversation] Cue {cue} failed: {e.Message}"); }
        }

        private async Task SpeakAnswerAsync(string answer, CancellationToken ct)
        {
            var plain = SpeechText.LimitForSpeech(SpeechText.FromMarkdown(answer, _recordLinkLabel),
                MaxSpeechChars, _text("AIVoiceMoreInChat"));
            if (string.IsNullOrEmpty(plain)) return;

            using var playback = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _speech = playback;

            SetState(VoiceState.Speaking, plain);
            try { await _output.SpeakAsync(plain, playback.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            finally { _speech = null; }
        }

        private async Task SpeakQuietlyAsync(string phrase, CancellationToken ct)
        {
            try { await _output.SpeakAsync(phrase, ct); }
            catch (OperationCanceledException) { }
            catch (Exception e) when (!(e is OperationCanceledException))
            { Log.WriteLine("[VoiceConversation] Progress speech failed: " + e.Message); }
        }

        private bool IsStopPhrase(string heard)
        {
            var normalized = heard.Trim().TrimEnd('.', '!', '?', ',').Trim().ToLowerInvariant();
            foreach (var word in (_text("AIVoiceStopWords") ?? string.Empty).Split(','))
            {
                var alternative = word.Trim().ToLowerInvariant();
                if (alternative.Length > 0 && alternative == normalized) return true;
            }
            return false;
        }

        private void End(CancellationTokenSource session)
        {
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                SetState(VoiceState.Off, string.Empty);
            }
            session.Dispose();
        }

        private void SetState(VoiceState state, string partial)
        {
            State = state;
            PartialText = partial;
            Changed?.Invoke();
        }
    }
}
