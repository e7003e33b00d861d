using System.Speech.Synthesis;
using VoiceInput.Core.Agent;

namespace VoiceInput.Windows
{
    // Speaks the agent's reply aloud using the OS text-to-speech voice. Best-effort: a failure
    // (no voice installed, no audio device) is logged and skipped so text replies still work.
    internal sealed class AgentSpeaker : IDisposable
    {
        private readonly object _lock = new object();
        private SpeechSynthesizer _synth;
        private bool _disposed;
        /// <summary>
        /// Incremented in Speak before SpeakAsync, so IsSpeaking is true at once and not only after
        /// speech starts.
        /// </summary>
        private int _pending; // queued + currently-speaking utterances; covers the window before SpeakStarted

        // Mid-fast speaking pace. SAPI's rate range is -10 (slowest) to 10 (fastest); 3 reads quick
        // without dropping words.
        internal const int SpeechRate = 3;

        // True while an utterance is queued or playing. Drives the tray icon's "talking" animation.
        public bool IsSpeaking => Volatile.Read(ref _pending) > 0;

        public void Speak(string reply)
        {
            // Long replies are trimmed to 600 characters before speaking.
            string text = AgentRouting.TrimForSpeech(reply, 600);
            if (text.Length == 0) return;
            lock (_lock)
            {
                if (_disposed) return;
                try
                {
                    // The synthesizer is created on first use, so no voice or audio device is
                    // needed until a reply is spoken.
                    _synth ??= CreateSynth();
                    // A new reply replaces the current one; the cancelled utterances still raise
                    // SpeakCompleted and lower the count.
                    _synth.SpeakAsyncCancelAll();
                    Interlocked.Increment(ref _pending);
                    _synth.SpeakAsync(text);
                }
                catch (Exception ex)
                {
                    AppErrorLog.Write("Agent", "Speech failed: " + ex.Message);
                }
            }
        }

        // Stop mid-reply immediately.
        public void Cancel()
        {
            lock (_lock)
            {
                try { _synth?.SpeakAsyncCancelAll(); } catch { }
            }
        }

        private SpeechSynthesizer CreateSynth()
        {
            var synth = new SpeechSynthesizer { Rate = SpeechRate };
            synth.SetOutputToDefaultAudioDevice();
            // Every utterance ends with SpeakCompleted (normal finish or cancel); drop the pending
            // count so the tray animation stops.
            synth.SpeakCompleted += (_, _) =>
            {
                // Clamps at zero so an extra completion can't leave the count negative and hide
                // the next utterance.
                if (Interlocked.Decrement(ref _pending) < 0) Interlocked.Exchange(ref _pending, 0);
            };
            return synth;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Set under the lock so a concurrent Speak can't create a new synthesizer after
                // disposal.
                _disposed = true;
                try { _synth?.SpeakAsyncCancelAll(); _synth?.Dispose(); } catch { }
                _synth = null;
            }
        }
    }
}
