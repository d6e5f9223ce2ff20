// Stand-in for the 2D Toolkit animation classes: a library (tk2dSpriteAnimation) of clips
// (tk2dSpriteAnimationClip), each a list of frames (tk2dSpriteAnimationFrame) that name a drawing
// of a sprite collection, played at a frame rate under a wrap mode; and the animator
// (tk2dSpriteAnimator), a MonoBehaviour that steps its clip from the frame loop's Update, shows
// each frame's drawing on the tk2dBaseSprite beside it, and reports frame events and the end of a
// clip through its callbacks.
using System;
using UnityEngine;

/// <summary>One frame of a clip: a drawing of a collection, and an optional event.</summary>
public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
    /// <summary>When set, entering this frame raises the animator's AnimationEventTriggered.</summary>
    public bool triggerEvent;
    public string eventInfo = "";
    public int eventInt;
    public float eventFloat;

    public void CopyFrom(tk2dSpriteAnimationFrame source)
    {
        spriteCollection = source.spriteCollection;
        spriteId = source.spriteId;
        triggerEvent = source.triggerEvent;
        eventInfo = source.eventInfo;
        eventInt = source.eventInt;
        eventFloat = source.eventFloat;
    }
}

/// <summary>A named run of frames played at fps frames a second under a wrap mode.</summary>
public class tk2dSpriteAnimationClip
{
    public enum WrapMode
    {
        /// <summary>Plays on from the first frame after the last.</summary>
        Loop,
        /// <summary>Plays once up to the last frame, then loops from loopStart.</summary>
        LoopSection,
        /// <summary>Plays once and stops on the last frame.</summary>
        Once,
        /// <summary>Plays forward then back, over and over.</summary>
        PingPong,
        /// <summary>Shows one random frame and stops.</summary>
        RandomFrame,
        /// <summary>Shows a random frame at each step, forever.</summary>
        RandomLoop,
        /// <summary>Shows the first frame and stops.</summary>
        Single,
    }

    public string name = "";
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public int loopStart;
    public WrapMode wrapMode = WrapMode.Loop;

    /// <summary>Seconds of one pass over the frames.</summary>
    public float Duration => fps > 0f ? frames.Length / fps : 0f;

    public bool Empty => frames == null || frames.Length == 0;

    public tk2dSpriteAnimationFrame GetFrame(int frame) => frames[frame];

    public void CopyFrom(tk2dSpriteAnimationClip source)
    {
        name = source.name;
        fps = source.fps;
        loopStart = source.loopStart;
        wrapMode = source.wrapMode;
        frames = new tk2dSpriteAnimationFrame[source.frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i] = new tk2dSpriteAnimationFrame();
            if (source.frames[i] != null) frames[i].CopyFrom(source.frames[i]);
        }
    }
}

/// <summary>A library of clips, looked up by name or index.</summary>
public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

    /// <summary>The first clip of this name, or null.</summary>
    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        int id = GetClipIdByName(name);
        return id < 0 ? null : clips[id];
    }

    /// <summary>The index of the first clip of this name, or -1.</summary>
    public int GetClipIdByName(string name)
    {
        if (clips == null || string.IsNullOrEmpty(name)) return -1;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] != null && clips[i].name == name) return i;
        return -1;
    }

    /// <summary>The clip at this index, or null.</summary>
    public tk2dSpriteAnimationClip GetClipById(int id) =>
        clips != null && id >= 0 && id < clips.Length ? clips[id] : null;
}

/// <summary>
/// Plays clips of its Library on the tk2dBaseSprite of its object. The frame loop's Update steps
/// the clip by Time.deltaTime; each new frame sets the sprite's drawing and, when the frame has
/// triggerEvent, raises AnimationEventTriggered. A clip that ends (Once, Single, RandomFrame)
/// stops on its last shown frame and raises AnimationCompleted. Pause holds the clip where it is;
/// a paused clip still counts as Playing.
/// </summary>
public class tk2dSpriteAnimator : MonoBehaviour
{
    /// <summary>Raised when a clip ends by itself: (animator, clip).</summary>
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
    /// <summary>Raised on entering a frame with triggerEvent: (animator, clip, frame).</summary>
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;

    public tk2dSpriteAnimation Library;
    public int DefaultClipId;
    /// <summary>When set, Start plays the default clip.</summary>
    public bool playAutomatically;

    private static readonly System.Random Dice = new System.Random();

    private tk2dSpriteAnimationClip currentClip;
    private tk2dBaseSprite sprite;
    private bool playing, paused;
    // Time into the clip, counted in frames; the frame shown; the fps in use (the clip's own or an
    // override).
    private float clipTime;
    private int shownFrame = -1;
    private float clipFps = -1f;

    public tk2dBaseSprite Sprite
    {
        get
        {
            if (sprite == null && gameObject != null) sprite = GetComponent<tk2dBaseSprite>();
            return sprite;
        }
    }

    public tk2dSpriteAnimationClip CurrentClip => currentClip;

    public tk2dSpriteAnimationClip DefaultClip => Library != null ? Library.GetClipById(DefaultClipId) : null;

    /// <summary>The index of the frame shown, or -1 before the first.</summary>
    public int CurrentFrame => shownFrame;

    /// <summary>A clip is running: started and not ended or stopped (paused counts).</summary>
    public bool Playing => playing;

    public bool Paused => paused;

    /// <summary>The frame rate in use; setting it changes the speed of the clip that plays.</summary>
    public float ClipFps
    {
        get => clipFps;
        set { if (currentClip != null) clipFps = value > 0f ? value : currentClip.fps; }
    }

    /// <summary>Seconds into the current clip.</summary>
    public float ClipTimeSeconds => clipFps > 0f ? clipTime / clipFps : 0f;

    public bool IsPlaying(string name) => playing && currentClip != null && currentClip.name == name;

    public bool IsPlaying(tk2dSpriteAnimationClip clip) => playing && currentClip != null && currentClip == clip;

    public tk2dSpriteAnimationClip GetClipByName(string name) => Library != null ? Library.GetClipByName(name) : null;

    public int GetClipIdByName(string name) => Library != null ? Library.GetClipIdByName(name) : -1;

    public tk2dSpriteAnimationClip GetClipById(int id) => Library != null ? Library.GetClipById(id) : null;

    private void Start()
    {
        if (playAutomatically && currentClip == null && DefaultClip != null) Play(DefaultClip);
    }

    public void Play() => Play(currentClip ?? DefaultClip);

    /// <summary>Plays the library's clip of this name from its start; nothing when there is none.</summary>
    public void Play(string name) => Play(GetClipByName(name));

    public void Play(tk2dSpriteAnimationClip clip) => Play(clip, 0f, -1f);

    /// <summary>Plays <paramref name="clip"/> from <paramref name="clipStartTime"/> seconds in, at
    /// <paramref name="overrideFps"/> when positive, else at the clip's fps.</summary>
    public void Play(tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps)
    {
        if (clip == null) return;
        float fps = overrideFps > 0f ? overrideFps : clip.fps;
        Begin(clip, clipStartTime * fps, fps);
    }

    /// <summary>Plays the current (or default) clip from this frame.</summary>
    public void PlayFromFrame(int frame) => PlayFromFrame(currentClip ?? DefaultClip, frame);

    public void PlayFromFrame(string name, int frame) => PlayFromFrame(GetClipByName(name), frame);

    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame)
    {
        if (clip == null) return;
        Begin(clip, frame, clip.fps);
    }

    /// <summary>Ends the clip where it is; the drawing shown stays.</summary>
    public void Stop()
    {
        playing = false;
        paused = false;
    }

    public void StopAndResetFrame()
    {
        if (currentClip != null && !currentClip.Empty) Show(0, false);
        Stop();
    }

    public void Pause() => paused = true;

    public void Resume() => paused = false;

    /// <summary>Sets the shown frame of the current clip without changing whether it plays.</summary>
    public void SetFrame(int frame) => SetFrame(frame, true);

    public void SetFrame(int frame, bool triggerEvent)
    {
        if (currentClip == null || currentClip.Empty) return;
        frame = Math.Max(0, Math.Min(frame, currentClip.frames.Length - 1));
        clipTime = frame;
        Show(frame, triggerEvent);
    }

    private void Begin(tk2dSpriteAnimationClip clip, float startFrames, float fps)
    {
        currentClip = clip;
        clipFps = fps;
        paused = false;
        shownFrame = -1;
        if (clip.Empty)
        {
            playing = false;
            return;
        }
        playing = true;
        switch (clip.wrapMode)
        {
            case tk2dSpriteAnimationClip.WrapMode.Single:
                Show(0, true);
                if (playing && currentClip == clip) Finish();
                return;
            case tk2dSpriteAnimationClip.WrapMode.RandomFrame:
                Show(Dice.Next(clip.frames.Length), true);
                if (playing && currentClip == clip) Finish();
                return;
        }
        clipTime = Math.Max(0f, startFrames);
        Step(true);
    }

    /// <summary>Steps the clip by the frame's time, as the frame loop does each frame.</summary>
    public void Update() => UpdateAnimation(Time.deltaTime);

    /// <summary>Steps the clip by <paramref name="deltaTime"/> seconds.</summary>
    public void UpdateAnimation(float deltaTime)
    {
        if (!playing || paused || currentClip == null || currentClip.Empty) return;
        clipTime += deltaTime * clipFps;
        Step(false);
    }

    // Works out the frame for clipTime under the clip's wrap mode and shows it when it changed.
    private void Step(bool first)
    {
        var clip = currentClip;
        int count = clip.frames.Length;
        int index = (int)clipTime;
        switch (clip.wrapMode)
        {
            case tk2dSpriteAnimationClip.WrapMode.Loop:
                ShowRun(index, i => i % count, first);
                break;
            case tk2dSpriteAnimationClip.WrapMode.LoopSection:
            {
                int start = Math.Max(0, Math.Min(clip.loopStart, count - 1));
                int section = count - start;
                ShowRun(index, i => i < count ? i : start + (i - start) % section, first);
                break;
            }
            case tk2dSpriteAnimationClip.WrapMode.PingPong:
            {
                int period = count > 1 ? 2 * (count - 1) : 1;
                ShowRun(index, i => { int p = i % period; return p < count ? p : period - p; }, first);
                break;
            }
            case tk2dSpriteAnimationClip.WrapMode.RandomLoop:
                if (first || index != lastIndex) Show(Dice.Next(count), true);
                lastIndex = index;
                break;
            default: // Once
                if (index >= count)
                {
                    ShowRun(count - 1, i => Math.Min(i, count - 1), first);
                    if (playing && currentClip == clip) Finish();
                }
                else ShowRun(index, i => i, first);
                break;
        }
    }

    // The frame count reached at the last step, so a long step passes through every frame between
    // (each one's event is raised) rather than jumping.
    private int lastIndex;

    private void ShowRun(int index, Func<int, int> frameOf, bool first)
    {
        if (first)
        {
            lastIndex = index;
            Show(frameOf(index), true);
            return;
        }
        // An event handler may play another clip or stop this one: the run ends there.
        var clip = currentClip;
        for (int i = lastIndex + 1; i <= index && playing && currentClip == clip; i++)
        {
            lastIndex = i;
            Show(frameOf(i), true);
        }
    }

    private void Show(int frame, bool raise)
    {
        var clip = currentClip;
        shownFrame = frame;
        var f = clip.frames[frame];
        if (f != null && Sprite != null && f.spriteCollection != null)
        {
            if (Sprite.Collection != f.spriteCollection) Sprite.SetSprite(f.spriteCollection, f.spriteId);
            else Sprite.SetSprite(f.spriteId);
        }
        if (raise && f != null && f.triggerEvent) AnimationEventTriggered?.Invoke(this, clip, frame);
    }

    private void Finish()
    {
        var clip = currentClip;
        playing = false;
        paused = false;
        AnimationCompleted?.Invoke(this, clip);
    }
}
