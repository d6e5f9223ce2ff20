/*
 * The shared scope that a teleport lay's helper objects hold: LayStep, SubLay, TailLay and AtLay
 * each reach it through their step's scope field. It keeps the runner the lay belongs to (its Kit,
 * drawing list and base scale, and its motion to kill), the lay's end point B, and the depth z at
 * which the first sub-lay plays its whoosh.
 */
using UnityEngine;

namespace Vespa.Boss.Moves;

internal partial class SequenceLab : Move
{
    /// <summary>
    /// Values one lay fixes when it is built and its callbacks read later: the runner, the point
    /// the lay stretches toward, and the depth its sound is played at.
    /// </summary>
    private sealed class LayScope
    {
        /// <summary>The runner whose Kit shows the drawings and whose motion each lay stops.</summary>
        public Runner runner;

        /// <summary>Where the lay ends: every lay stretches toward it and the whoosh sounds there.</summary>
        public Vector2 B;

        /// <summary>The depth the whoosh is played at.</summary>
        public float z;
    }
}
