/*
 * Cleans a voice clip by playing the game's copy once through a muted source, recording what the
 * mixer hands that source, lining the recording up with an embedded gain table and filtering it
 * with a short-time Fourier transform. Warm checks the clip and its table and then spawns a Catch
 * object. The Catch's audio-thread callback fills a buffer, and its Update later aligns, filters
 * and stores the result. The made cache holds finished clips, or null for clips given up on.
 * capturing stops a second capture of a clip while one is running, and tries counts failed
 * captures per clip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BossKit.Core;
using BossKit.World;

namespace Vespa.Boss
{
    internal static class VoiceLines
    {
        /// <summary>
        /// Frame size, hop and rate shared by Read's header check, Warm's frame count and Apply; a
        /// frame has N/2 + 1 = 513 bins, and frames overlap by three quarters.
        /// </summary>
        private const int N = 1024, Hop = 256, Rate = 48000;
        /// <summary>
        /// A null entry means the clip stays raw for good, because Warm returns early for any key
        /// present here.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> made = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> capturing = new HashSet<string>();
        private static readonly Dictionary<string, int> tries = new Dictionary<string, int>();
        /// <summary>
        /// Square-root Hann window, built on the first Apply call and reused afterwards.
        /// </summary>
        private static float[] win;

        internal static AudioClip Cleaned(string clip)
        {
            // A miss starts a capture and returns null, as does a clip cached as null, so callers
            // keep the original until a cleaned clip exists.
            AudioClip c; if (made.TryGetValue(clip, out c)) return c;
            Warm(clip);
            return null;
        }

        internal static void Warm(string clip)
        {
            if (made.ContainsKey(clip) || capturing.Contains(clip)) return;
            AudioClip src = Borrow.Get<AudioClip>(clip) ?? Sound.Loaded(clip);
            if (src == null) { VespaPlugin.Log.LogInfo("voice: " + clip + " not loaded yet"); return; }
            Table t = Read(clip);
            if (t == null) { Fail(clip, "no table built in"); return; }
            // Frames needed to cover the clip plus N of padding on each side: for 48000 samples,
            // (48000 + 1024 + 255) / 256 = 192.
            int frames = (t.Samples + N + Hop - 1) / Hop;
            if (src.frequency != Rate || src.samples != t.Samples || frames != t.Frames || t.Bins != N / 2 + 1)
            {
                Fail(clip, string.Format("the clip ({0} Hz, {1} samples) doesn't match its table ({2} x {3}, {4} samples at {5} Hz)",
                    src.frequency, src.samples, t.Frames, t.Bins, t.Samples, Rate));
                return;
            }
            // The filter callback receives samples at the output rate, so a capture at any other
            // rate would not line up with the table's frames.
            if (AudioSettings.outputSampleRate != Rate)
            {
                Fail(clip, string.Format("the game's output runs at {0} Hz, the table's at {1}", AudioSettings.outputSampleRate, Rate));
                return;
            }

            // Marked before the capture object exists so that a repeated Warm returns early;
            // Catch.Update clears the mark.
            capturing.Add(clip);
            GameObject go = new GameObject("Vespa Voice Catch " + clip);
            UnityEngine.Object.DontDestroyOnLoad(go);
            AudioSource a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.clip = src;
            a.volume = 1f; a.pitch = 1f; a.spatialBlend = 0f; a.loop = false; a.priority = 0;
            Catch c = go.AddComponent<Catch>();
            c.Clip = clip; c.T = t; c.Source = src; c.Src = a;
            // The buffer must exist before Play because the audio thread starts writing at once;
            // it holds the onset, the line and 24000 more samples for any delay before the sound.
            c.Begin(t.Onset + t.Samples + 24000);
            a.Play();
            VespaPlugin.Log.LogInfo("voice: " + clip + " being caught to clean (" + src.loadType + ", played silenced once)");
        }

        private static void Fail(string clip, string why)
        {
            // Storing null makes this failure final for the clip.
            made[clip] = null;
            VespaPlugin.Log.LogInfo("voice: " + clip + " raw: " + why);
        }

        private static Table Read(string clip)
        {
            System.IO.Stream s = typeof(VoiceLines).Assembly.GetManifestResourceStream("Vespa.voice." + clip + ".gain");
            if (s == null) return null;
            using (System.IO.BinaryReader r = new System.IO.BinaryReader(s))
            {
                // After the four-character tag come six little-endian ints (frames, bins, frame
                // size, hop, onset, samples), then one gain byte per frame and bin.
                if (new string(r.ReadChars(4)) != "VGT2") return null;
                Table t = new Table();
                t.Frames = r.ReadInt32(); t.Bins = r.ReadInt32();
                int n = r.ReadInt32(), hop = r.ReadInt32();
                t.Onset = r.ReadInt32(); t.Samples = r.ReadInt32();
                // A table built with another frame size or hop is rejected, and Warm reports it as
                // having no table.
                if (n != N || hop != Hop) return null;
                t.Q = r.ReadBytes(t.Frames * t.Bins);
                return t;
            }
        }

        private sealed class Table
        {
            public int Frames, Bins, Onset, Samples;
            public byte[] Q = Array.Empty<byte>();
        }

        /// <summary>Runs the line through its table: a square-root Hann STFT, the quantised
        /// gain per frame and bin, and a weighted overlap-add back to samples.</summary>
        private static float[] Apply(float[] x, byte[] q, int frames, int bins)
        {
            if (win == null)
            {
                win = new float[N];
                for (int i = 0; i < N; i++)
                    win[i] = Mathf.Sqrt(0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / N));
            }
            // Padding of N zeros on both sides puts the first and last samples inside fully
            // overlapped frames; output sample m reads the sum at m + pad.
            int L = x.Length;
            int pad = N;
            int M = L + 2 * pad;
            float[] xp = new float[M];
            Array.Copy(x, 0, xp, pad, L);

            int len = (frames - 1) * Hop + N;
            double[] acc = new double[len];
            double[] wsum = new double[len];
            double[] re = new double[N], im = new double[N];
            for (int f = 0; f < frames; f++)
            {
                int start = f * Hop;
                for (int i = 0; i < N; i++)
                {
                    int p = start + i;
                    // Late frames can run past the padded signal, and those positions read as
                    // zero.
                    re[i] = p < M ? xp[p] * win[i] : 0;
                    im[i] = 0;
                }
                Fft(re, im, false);
                for (int k = 0; k < bins; k++)
                {
                    // Byte to gain in 0..1: 255 keeps a bin, 0 mutes it, and 128 scales it by
                    // about 0.5.
                    double gn = q[f * bins + k] / 255.0;
                    re[k] *= gn; im[k] *= gn;
                    // The mirrored bin gets the same gain so the spectrum stays
                    // conjugate-symmetric and the inverse comes out real; DC and the Nyquist bin
                    // have no mirror.
                    if (k > 0 && k < N / 2) { re[N - k] *= gn; im[N - k] *= gn; }
                }
                Fft(re, im, true);
                for (int i = 0; i < N; i++)
                {
                    acc[start + i] += re[i] * win[i];
                    // Synthesis uses the same window, and dividing by the summed squared window
                    // undoes the overlap weighting, which at hop N/4 sums to 2.
                    wsum[start + i] += win[i] * win[i];
                }
            }
            float[] y = new float[L];
            for (int m = 0; m < L; m++)
            {
                int p = m + pad;
                // The floor avoids dividing by zero at any position no frame reached.
                y[m] = p < len ? (float)(acc[p] / Math.Max(wsum[p], 1e-6)) : 0f;
            }
            return y;
        }

        /// <summary>
        /// In-place radix-2 FFT: a bit-reversal reorder, then butterflies of doubling size; the
        /// length must be a power of two, as N is, and the inverse divides by n.
        /// </summary>
        private static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                // Steps j as a bit-reversed counter, and the i < j test swaps each pair only once.
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { double t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
                double wr = Math.Cos(ang), wi = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int j = 0; j < len / 2; j++)
                    {
                        int a = i + j, b = a + len / 2;
                        double ur = re[b] * cr - im[b] * ci, ui = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - ur; im[b] = im[a] - ui; re[a] += ur; im[a] += ui;
                        // Rotates the twiddle by one step instead of calling Cos and Sin for every
                        // butterfly.
                        double t = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = t;
                    }
                }
            }
            if (!inverse) return;
            for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
        }

        /// <summary>Plays the clip silenced and keeps what the engine hands it. The first sound
        /// in the capture, less the table's onset, lines the samples up; at the end of playback,
        /// or after a ceiling, the gains are applied and the cleaned clip is kept.</summary>
        private sealed class Catch : MonoBehaviour
        {
            public string Clip = "";
            public Table T;
            public AudioClip Source;
            public AudioSource Src;
            private float[] buf = Array.Empty<float>();
            /// <summary>
            /// Written on the audio thread in OnAudioFilterRead and read by Update on the main
            /// thread.
            /// </summary>
            private volatile int got;
            private volatile bool full;
            private float since;

            public void Begin(int length)
            {
                this.buf = new float[length];
                this.got = 0;
                this.full = false;
            }

            /// <summary>
            /// Runs on the audio thread for each mixing block: it averages each frame's channels
            /// into one mono sample and appends it until the buffer is full, then zeroes the block
            /// so nothing is heard.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels)
            {
                if (!this.full && channels > 0)
                {
                    int nf = data.Length / channels;
                    int w = this.got;
                    for (int f = 0; f < nf && w < this.buf.Length; f++)
                    {
                        float s = 0f;
                        for (int ch = 0; ch < channels; ch++) s += data[f * channels + ch];
                        this.buf[w++] = s / channels;
                    }
                    this.got = w;
                    if (w >= this.buf.Length) this.full = true;
                }
                Array.Clear(data, 0, data.Length);
            }

            private void Update()
            {
                this.since += Time.unscaledDeltaTime;
                if (this.T == null) { UnityEngine.Object.Destroy(this.gameObject); return; }
                bool playing = this.Src != null && this.Src.isPlaying;
                // Keeps waiting while the clip plays or nothing has arrived, unless the buffer is
                // full or 20 unscaled seconds have passed.
                if (!this.full && (playing || this.got == 0) && this.since < 20f) return;
                // Clearing the mark here lets a later Warm start a new capture after a failed try.
                capturing.Remove(this.Clip);

                int first = -1;
                for (int i = 0; i < this.got; i++)
                    if (Mathf.Abs(this.buf[i]) >= 0.002f) { first = i; break; }
                // The line starts Onset samples before the first sound; for example, first 1500
                // and onset 300 need at least 1200 + Samples caught.
                if (first < 0 || this.got - (first - this.T.Onset) < this.T.Samples)
                {
                    int n; tries.TryGetValue(this.Clip, out n);
                    tries[this.Clip] = ++n;
                    // The third failure calls Fail; earlier ones leave the clip uncached, so its
                    // next use retries.
                    if (n >= 3) Fail(this.Clip, string.Format("its samples weren't caught ({0} of {1}, first sound at {2}), three times", this.got, this.buf.Length, first));
                    else VespaPlugin.Log.LogInfo(string.Format("voice: {0} raw this time: its samples weren't caught ({1} of {2}, first sound at {3}, {4:0.0} s); tried again at its next use",
                        this.Clip, this.got, this.buf.Length, first, this.since));
                    UnityEngine.Object.Destroy(this.gameObject);
                    return;
                }

                float[] raw = new float[this.T.Samples];
                int at = first - this.T.Onset;
                for (int i = 0; i < this.T.Samples; i++)
                {
                    int p = at + i;
                    // When the first sound comes before Onset, the missing head is filled with
                    // zeros.
                    raw[i] = p >= 0 && p < this.got ? this.buf[p] : 0f;
                }
                float[] y = Apply(raw, this.T.Q, this.T.Frames, this.T.Bins);
                AudioClip clean = AudioClip.Create(this.Clip + "_clean", this.T.Samples, 1, Rate, false);
                clean.SetData(y, 0);
                // Peaks are only logged, and the 1e-9 keeps Log10 away from zero on silence.
                float rawPeak = 0, cleanPeak = 0;
                foreach (float s in raw) rawPeak = Mathf.Max(rawPeak, Mathf.Abs(s));
                foreach (float s in y) cleanPeak = Mathf.Max(cleanPeak, Mathf.Abs(s));
                made[this.Clip] = clean;
                VespaPlugin.Log.LogInfo(string.Format(
                    "voice: {0} cleaned from the game's clip, caught at {1} Hz ({2} frames x {3} bands, {4} samples, first sound at {5}, lined up to {6}; peak {7:0.0} dB in, {8:0.0} dB out; the lab's copy -7.3 dB in)",
                    this.Clip, Rate, this.T.Frames, this.T.Bins, this.T.Samples, first, this.T.Onset,
                    20f * Mathf.Log10(rawPeak + 1e-9f), 20f * Mathf.Log10(cleanPeak + 1e-9f)));
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }
    }
}
