// Stand-in for UnityEngine.Playables' PlayableDirector, which plays a timeline: its time runs
// with the frame loop while it plays and stops, holds or loops at the end after its wrap mode.
// The stand-in's timelines carry no tracks, so Evaluate writes nothing into the scene.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    /// <summary>What a director plays: here only its length.</summary>
    public class PlayableAsset : Object
    {
        /// <summary>Seconds.</summary>
        public virtual double duration { get; set; }
    }

    /// <summary>Plays its asset; the frame loop calls <see cref="TickAll"/>.</summary>
    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> all = new List<PlayableDirector>();

        public PlayableDirector() { all.Add(this); }

        public PlayableAsset playableAsset { get; set; }
        /// <summary>Seconds into the timeline.</summary>
        public double time { get; set; }
        public double initialTime { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;
        public PlayState state { get; private set; }
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.Hold;
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public bool playOnAwake { get; set; } = true;

        public void Play() => state = PlayState.Playing;

        public void Pause() => state = PlayState.Paused;

        /// <summary>Stops and puts the time back to the initial time.</summary>
        public void Stop()
        {
            state = PlayState.Paused;
            time = initialTime;
        }

        /// <summary>Sets the scene to the timeline at its time; a timeline without tracks sets nothing.</summary>
        public void Evaluate() { }

        /// <summary>Moves playing directors on by the frame's time (the frame loop calls this).</summary>
        public static void TickAll(float deltaTime, float unscaledDeltaTime)
        {
            all.RemoveAll(d => d.destroyed);
            foreach (var d in all.ToArray())
            {
                if (d.destroyed || d.owner == null || !d.enabled || !d.gameObject.activeInHierarchy) continue;
                if (d.state != PlayState.Playing || d.timeUpdateMode == DirectorUpdateMode.Manual) continue;
                d.time += d.timeUpdateMode == DirectorUpdateMode.GameTime ? deltaTime : unscaledDeltaTime;
                double end = d.duration;
                if (d.time < end) continue;
                switch (d.extrapolationMode)
                {
                    case DirectorWrapMode.Loop: d.time = end > 0d ? d.time % end : 0d; break;
                    case DirectorWrapMode.Hold: d.time = end; break;
                    default: d.Stop(); break;
                }
            }
        }
    }
}
