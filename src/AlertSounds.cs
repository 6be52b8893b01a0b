using System;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;

namespace MapleHuntMultiView
{
    /// <summary>
    /// Generated alert tones. Each alert uses a small interval-based notification motif:
    /// G5 + C6 for a new rune and C5 + E5 for a ready timer. Envelopes are clean ADSR-style shapes;
    /// partials are low enough to keep the sound soft and uncluttered.
    /// </summary>
    internal static class AlertSounds
    {
        private const int SampleRate = 44100;
        private const double PeakGain = 0.12;
        /// <summary>
        /// Both tone sequences are built once into WAV bytes when the class is first used and kept
        /// for the life of the process.
        /// </summary>
        private static readonly MemoryStream RuneStream = new MemoryStream(BuildSequence(784.0, 1046.0), false);
        private static readonly MemoryStream TimerStream = new MemoryStream(BuildSequence(523.0, 660.0), false);
        private static readonly SoundPlayer RunePlayer = CreatePlayer(RuneStream);
        private static readonly SoundPlayer TimerPlayer = CreatePlayer(TimerStream);
        private static readonly object SoundLock = new object();
        private static bool _pendingRune;
        private static bool _pendingTimer;
        private static bool _workerRunning;
        // 0 = idle, 1 = rune, 2 = timer. Same-type alerts while that sequence is playing
        // are absorbed, while the opposite alert keeps its own pending slot and plays after
        // the current sequence.
        private static int _playing;
        /// <summary>
        /// On any failure the player is null, and DrainSounds then skips playback for that alert
        /// quietly.
        /// </summary>
        private static SoundPlayer CreatePlayer(Stream stream) { try { stream.Position = 0; SoundPlayer player = new SoundPlayer(stream); player.Load(); return player; } catch { return null; } }
        private static byte[] BuildSequence(double firstHz, double secondHz) {
            const double step = 0.19; const double note = 0.18;
            // Buffer covers the second note's start plus its length, 0.37 s, which is 16317
            // samples at 44100 Hz.
            int sampleCount = (int)Math.Ceiling(SampleRate * (step + note));
            short[] samples = new short[sampleCount];
            for (int i = 0; i < samples.Length; i++) {
                double t = i / (double)SampleRate;
                double value = NoteSample(t, 0, firstHz, note) + NoteSample(t, step, secondHz, note);
                // Clamping keeps the summed notes inside the 16-bit range if they overlap.
                value = Math.Max(-1.0, Math.Min(1.0, value));
                samples[i] = (short)Math.Round(value * short.MaxValue);
            }
            using (MemoryStream wav = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(wav)) {
                int dataBytes = samples.Length * 2;
                writer.Write(new[] { 'R', 'I', 'F', 'F' }); writer.Write(36 + dataBytes);
                writer.Write(new[] { 'W', 'A', 'V', 'E' }); writer.Write(new[] { 'f', 'm', 't', ' ' });
                // Mono 16-bit PCM, so the byte rate is SampleRate * 2 and the block align is 2.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(SampleRate);
                writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(new[] { 'd', 'a', 't', 'a' }); writer.Write(dataBytes);
                for (int i = 0; i < samples.Length; i++) writer.Write(samples[i]);
                writer.Flush(); return wav.ToArray();
            }
        }
        private static double NoteSample(double absoluteTime, double start, double hz, double length) {
            double local = absoluteTime - start; if (local < 0 || local >= length) return 0;
            double envelope;
            // Exponential rise over 25 ms from 0.0001 up to PeakGain, then exponential decay back
            // to 0.0001 by 160 ms, with the last 20 ms held quiet.
            if (local < 0.025) envelope = 0.0001 * Math.Pow(PeakGain / 0.0001, local / 0.025);
            else if (local < 0.16) envelope = PeakGain * Math.Pow(0.0001 / PeakGain, (local - 0.025) / (0.16 - 0.025));
            else envelope = 0.0001;
            return Math.Sin(2 * Math.PI * hz * local) * envelope;
        }
        public static void PlayRune() { QueueSound(true); }
        public static void PlayTimer() { QueueSound(false); }
        private static void QueueSound(bool rune) {
            // Each queued alert plays exactly once after the sequence that is actually playing.
            // This preserves bounded pending state and never schedules an unbounded play chain.
            lock (SoundLock) {
                if (_playing == (rune ? 1 : 2)) return; // same as the current sequence; absorbed
                if (rune) _pendingRune = true; else _pendingTimer = true;
                // Only one worker drains the queue. While it is running, setting the pending flag
                // is enough.
                if (_workerRunning) return;
                _workerRunning = true;
                ThreadPool.QueueUserWorkItem(_ => DrainSounds());
            }
        }
        private static void DrainSounds() {
            while (true) {
                SoundPlayer player;
                lock (SoundLock) {
                    // Rune alerts take priority over timer alerts whenever both are pending.
                    if (_pendingRune) { _pendingRune = false; _playing = 1; player = RunePlayer; }
                    else if (_pendingTimer) { _pendingTimer = false; _playing = 2; player = TimerPlayer; }
                    else { _workerRunning = false; _playing = 0; break; }
                }
                // PlaySync runs outside the lock so new alerts can be queued during playback.
                try { if (player != null) player.PlaySync(); } catch { }
                lock (SoundLock) _playing = 0;
            }
        }
    }
}
