/*
 * Clips made from other clips and from single drawings. OwnLibrary gives an object's animator a
 * library of its own, a copy of the one it plays from, so clips spliced into it reach no other
 * object that shares the game's library. Splice then builds one clip there out of segments, each
 * a run of another clip's frames or a list of drawings by name, each at its own rate: the clip
 * plays at the splice's rate, and a segment at another rate is laid over it in time, its frames
 * held over as many of the clip's frames as they last. A looping splice may loop from a given
 * frame on (counted in the segments' frames), replaying only the section after it. FindDrawing
 * looks a drawing up by name for such a clip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit.Core;

static class Clips
{
    /// <summary>
    /// A run of frames: <see cref="Clip"/>'s frames From to To (both counted, To the last when
    /// unset), or the named <see cref="Drawings"/>; at <see cref="Fps"/>, the splice's rate when 0.
    /// </summary>
    public sealed class Segment
    {
        public string Clip;
        public int From;
        public int? To;
        public string[] Drawings;
        public float Fps;
    }

    /// <summary>The own library made for each animator, so a second call hands back the same one.</summary>
    static readonly Dictionary<tk2dSpriteAnimator, tk2dSpriteAnimation> own = new();

    /// <summary>Drawings already reported missing, each reported once.</summary>
    static readonly HashSet<string> missing = new();

    /// <summary>
    /// The library <paramref name="self"/>'s animator plays from, made its own first: a copy of
    /// the shared one, held under the object so it goes when the object goes. Null without an
    /// animator or a library.
    /// </summary>
    public static tk2dSpriteAnimation OwnLibrary(this GameObject self)
    {
        var anim = self != null ? self.GetComponent<tk2dSpriteAnimator>() : null;
        if (anim == null || anim.Library == null) return null;
        if (own.TryGetValue(anim, out var mine) && mine != null && anim.Library == mine) return mine;
        var shared = anim.Library;
        var holder = new GameObject(shared.name);
        holder.SetActive(false);
        holder.transform.SetParent(self.transform, false);
        mine = holder.AddComponent<tk2dSpriteAnimation>();
        mine.name = shared.name;
        var clips = shared.clips ?? new tk2dSpriteAnimationClip[0];
        mine.clips = new tk2dSpriteAnimationClip[clips.Length];
        for (var i = 0; i < clips.Length; i++) mine.clips[i] = Copy(clips[i]);
        anim.Library = mine;
        // Forget animators that are gone, so the table does not grow with every spawn.
        var gone = new List<tk2dSpriteAnimator>();
        foreach (var a in own.Keys) if (a == null) gone.Add(a);
        foreach (var a in gone) own.Remove(a);
        own[anim] = mine;
        Kit.Note($"clips: {self.name} plays from its own copy of {shared.name} ({clips.Length} clips)");
        return mine;
    }

    static tk2dSpriteAnimationClip Copy(tk2dSpriteAnimationClip c)
    {
        if (c == null) return null;
        return new tk2dSpriteAnimationClip
        {
            name = c.name,
            fps = c.fps,
            frames = c.frames != null ? (tk2dSpriteAnimationFrame[])c.frames.Clone() : new tk2dSpriteAnimationFrame[0],
            wrapMode = c.wrapMode,
            loopStart = c.loopStart,
        };
    }

    /// <summary>Splices <paramref name="segments"/> into clip <paramref name="name"/> of the object's own library, looping from its start if <paramref name="loop"/>.</summary>
    public static tk2dSpriteAnimationClip Splice(this GameObject self, string name, float fps, bool loop, params Segment[] segments) =>
        Splice(self, name, fps, loop, 0, segments);

    /// <summary>
    /// Builds clip <paramref name="name"/> in the object's own library from
    /// <paramref name="segments"/>, at <paramref name="fps"/>; a clip of that name is replaced in
    /// place, so an animator playing it plays the new frames. With <paramref name="loop"/>, it
    /// loops from the segments' frame <paramref name="loopFrom"/> on. Null when nothing could be
    /// built: the library is left as it was.
    /// </summary>
    public static tk2dSpriteAnimationClip Splice(this GameObject self, string name, float fps, bool loop, int loopFrom, params Segment[] segments)
    {
        var library = OwnLibrary(self);
        if (library == null || string.IsNullOrEmpty(name) || segments == null || fps <= 0f)
        {
            Kit.Log.LogWarning($"clips: {name} not spliced: {(library == null ? "no animator with a library" : "nothing to splice")}");
            return null;
        }
        var frames = new List<tk2dSpriteAnimationFrame>();
        var loopStart = -1;
        var source = 0;         // frames laid so far, counted in the segments' own frames
        var time = 0.0;         // seconds laid so far
        foreach (var seg in segments)
        {
            if (seg == null) continue;
            var run = Frames(self, library, seg);
            var rate = seg.Fps > 0f ? seg.Fps : fps;
            foreach (var frame in run)
            {
                var start = (int)Math.Round(time * fps);
                time += 1.0 / rate;
                var ticks = (int)Math.Round(time * fps) - start;
                if (loop && source == loopFrom) loopStart = frames.Count;
                source++;
                // A frame shorter than the clip's own frame may take none of it.
                for (var t = 0; t < ticks; t++) frames.Add(frame);
            }
        }
        if (frames.Count == 0)
        {
            Kit.Log.LogWarning($"clips: {name} not spliced on {self.name}: its segments hold no frame");
            return null;
        }
        var clip = library.GetClipByName(name);
        if (clip == null)
        {
            clip = new tk2dSpriteAnimationClip { name = name };
            var clips = library.clips ?? new tk2dSpriteAnimationClip[0];
            var grown = new tk2dSpriteAnimationClip[clips.Length + 1];
            Array.Copy(clips, grown, clips.Length);
            grown[clips.Length] = clip;
            library.clips = grown;
        }
        clip.fps = fps;
        clip.frames = frames.ToArray();
        // A loop start past the last frame (or on a skipped frame at the end) loops the whole clip.
        if (!loop) clip.wrapMode = tk2dSpriteAnimationClip.WrapMode.Once;
        else if (loopStart > 0 && loopStart < frames.Count)
        {
            clip.wrapMode = tk2dSpriteAnimationClip.WrapMode.LoopSection;
            clip.loopStart = loopStart;
        }
        else
        {
            clip.wrapMode = tk2dSpriteAnimationClip.WrapMode.Loop;
            clip.loopStart = 0;
        }
        Kit.Note($"clips: {self.name}: {name} spliced, {frames.Count} frames at {fps:0.#} fps{(loop ? $", looping from {clip.loopStart}" : "")}");
        return clip;
    }

    /// <summary>The frames one segment lays, in order; missing parts are reported and left out.</summary>
    static List<tk2dSpriteAnimationFrame> Frames(GameObject self, tk2dSpriteAnimation library, Segment seg)
    {
        var run = new List<tk2dSpriteAnimationFrame>();
        if (!string.IsNullOrEmpty(seg.Clip))
        {
            var from = library.GetClipByName(seg.Clip);
            if (from == null || from.frames == null || from.frames.Length == 0)
            {
                if (missing.Add("clip " + seg.Clip)) Kit.Log.LogWarning($"clips: no clip {seg.Clip} on {self.name} to splice from");
            }
            else
            {
                var last = from.frames.Length - 1;
                var a = Mathf.Clamp(seg.From, 0, last);
                var b = Mathf.Clamp(seg.To ?? last, a, last);
                for (var i = a; i <= b; i++) run.Add(from.frames[i]);
            }
        }
        if (seg.Drawings != null)
        {
            foreach (var drawing in seg.Drawings)
            {
                var frame = FindDrawing(self, library, drawing);
                if (frame != null) run.Add(frame);
                else if (missing.Add(drawing)) Kit.Log.LogWarning($"clips: no drawing {drawing} for {self.name}: left out");
            }
        }
        return run;
    }

    /// <summary>
    /// A frame showing the drawing <paramref name="name"/>: from the collection the object's
    /// sprite wears, else from any collection <paramref name="library"/>'s clips draw from. Null
    /// when neither has it.
    /// </summary>
    public static tk2dSpriteAnimationFrame FindDrawing(GameObject self, tk2dSpriteAnimation library, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var sprite = self != null ? self.GetComponent<tk2dBaseSprite>() : null;
        var worn = sprite != null ? sprite.Collection : null;
        if (worn != null)
        {
            var id = worn.GetSpriteIdByName(name, -1);
            if (id >= 0) return new tk2dSpriteAnimationFrame { spriteCollection = worn, spriteId = id };
        }
        if (library == null || library.clips == null) return null;
        var looked = new HashSet<tk2dSpriteCollectionData>();
        if (worn != null) looked.Add(worn);
        foreach (var clip in library.clips)
        {
            if (clip == null || clip.frames == null) continue;
            foreach (var fr in clip.frames)
            {
                var c = fr != null ? fr.spriteCollection : null;
                if (c == null || !looked.Add(c)) continue;
                var id = c.GetSpriteIdByName(name, -1);
                if (id >= 0) return new tk2dSpriteAnimationFrame { spriteCollection = c, spriteId = id };
            }
        }
        return null;
    }
}
