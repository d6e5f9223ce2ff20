/*
 * The kit's timings, live only while Clock.On (the LogHitches setting) is on. Time opens a
 * Section around a piece of work; closing it logs the work when it took long enough to cost a
 * frame, and keeps it for the frame's record. Hitches, a behaviour on the plug-in's object, looks
 * at the gap between frames: a gap long enough to show as a hitch is logged in one line, with the
 * state each PlayMaker machine the kit built stood in and the slowest sections timed since the
 * frame before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace BossKit.Core;

static partial class Clock
{
    /// <summary>A section this long or longer is logged when it closes.</summary>
    public const double SlowMs = 4.0;

    /// <summary>A gap between two frames this long or longer is a hitch (three frames at 60 a second).</summary>
    public const double HitchMs = 50.0;

    /// <summary>Sections closed since the last frame: what, and how long in milliseconds.</summary>
    static readonly List<(string what, double ms)> closed = new();

    /// <summary>
    /// Times the work inside a using block. With an empty or null <paramref name="what"/> the
    /// section is named after the calling method and line. Costs nothing while On is off.
    /// </summary>
    public static Section Time(string what,
        [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        if (!On) return default;
        if (string.IsNullOrEmpty(what))
            what = Path.GetFileNameWithoutExtension(file) + "." + member + ":" + line.ToString(CultureInfo.InvariantCulture);
        return new Section(what, Stopwatch.GetTimestamp());
    }

    /// <summary>One timed piece of work; Dispose ends it.</summary>
    public readonly struct Section : IDisposable
    {
        readonly string what;
        readonly long start;

        internal Section(string what, long start)
        {
            this.what = what;
            this.start = start;
        }

        /// <summary>
        /// The milliseconds since the section opened; 0 for a section opened while On was off.
        /// </summary>
        public double Ms => what == null ? 0.0 : (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

        public void Dispose()
        {
            // A section opened while On was off has no name and records nothing.
            if (what == null) return;
            var ms = Ms;
            lock (closed) closed.Add((what, ms));
            if (ms >= SlowMs) Kit.Log.LogInfo(FormattableString.Invariant($"clock: {what} took {ms:0.0} ms"));
        }
    }

    /// <summary>
    /// Takes the sections closed since the last call, slowest first.
    /// </summary>
    static List<(string what, double ms)> TakeClosed()
    {
        List<(string what, double ms)> taken;
        lock (closed)
        {
            taken = new List<(string what, double ms)>(closed);
            closed.Clear();
        }
        taken.Sort((a, b) => b.ms.CompareTo(a.ms));
        return taken;
    }

    /// <summary>
    /// Logs a hitch: a gap between frames of HitchMs or more, while On. Added to the plug-in's
    /// own object, so it lives and dies with the plug-in.
    /// </summary>
    public sealed class Hitches : MonoBehaviour
    {
        readonly Stopwatch sinceLast = new();

        void Update()
        {
            if (!On)
            {
                // Off: the watch stops, so the first frame after switching on measures nothing.
                sinceLast.Reset();
                lock (closed) closed.Clear();
                return;
            }
            var gap = sinceLast.IsRunning ? sinceLast.Elapsed.TotalMilliseconds : 0.0;
            var sections = TakeClosed();
            sinceLast.Restart();
            if (gap < HitchMs) return;
            var line = new StringBuilder();
            line.Append(FormattableString.Invariant($"hitch: {gap:0} ms between frames"));
            var states = Machines.States();
            if (states.Count > 0) line.Append("; machines in ").Append(string.Join(", ", states));
            if (sections.Count > 0)
            {
                line.Append("; timed: ");
                for (var i = 0; i < sections.Count && i < 3; i++)
                {
                    if (i > 0) line.Append(", ");
                    line.Append(FormattableString.Invariant($"{sections[i].what} {sections[i].ms:0.0} ms"));
                }
            }
            Kit.Log.LogInfo(line.ToString());
        }
    }
}
