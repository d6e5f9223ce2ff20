/*
 * Draws a glow sprite on a supplied rig, moves it to the position `p.HornetNow` gives, and runs a
 * fading flash over a range of frames. `Make` builds the glow from a rig. The constructor finds
 * the haze under "pointer glow/haze2", hides the renderer it sits on, and starts with the haze
 * hidden. `Flash` only records the frame the flash starts on and how long it lasts. The caller's
 * per-frame `Apply` turns those into position, size and opacity. `Off` hides the haze again.
 */
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The glow that rides Hornet while a clip plays. It is a small soft haze by default, and a
/// large white flash for a few frames when a strike lands. The rig is supplied by
/// <see cref="VerdictClipPlayer"/>.
/// </summary>
internal sealed class ClipBloom
{
    // The flash's peak opacity.
    private const float Bloom = 0.584f;
    private readonly VerdictClipPlayer p;
    private SpriteRenderer haze;
    private Transform rigT;
    /// <summary>
    /// A `flashAt` of -1 means no flash has been set, so `Apply` keeps the level at 0 until `Flash`
    /// is called.
    /// </summary>
    private int flashAt = -1, flashFor;
    /// <summary>
    /// This size is a fallback divisor for when the haze has no sprite. `Apply` divides the target
    /// size by it.
    /// </summary>
    private Vector2 hazeSize = new(6f, 6f);

    private ClipBloom(VerdictClipPlayer p, GameObject rig)
    {
        this.p = p; this.rigT = rig.transform;
        var t = rig.transform.Find("pointer glow/haze2");
        haze = t != null ? t.GetComponent<SpriteRenderer>() : null;
        // The haze sprite's own size in world units, so it can be scaled to a fixed size.
        if (haze != null && haze.sprite != null) hazeSize = haze.sprite.bounds.size;
        // The sprite the haze sits on is hidden; only the haze is shown.
        if (haze != null && haze.transform.parent is { } par
            && par.GetComponent<SpriteRenderer>() is { } framing) framing.enabled = false;
        // Starting hidden means nothing shows before the first `Apply`.
        Off();
    }

    /// <summary>The glow for a rig, or null when there is no rig.</summary>
    public static ClipBloom Make(VerdictClipPlayer p, Kit k, GameObject rig)
        => rig == null ? null : new ClipBloom(p, rig);

    /// <summary>
    /// Starts a flash at frame <paramref name="at"/> that lasts <paramref name="frames"/>
    /// frames (at least one) and fades out over them.
    /// </summary>
    public void Flash(int at, int frames) { flashAt = at; flashFor = Mathf.Max(1, frames); }

    /// <summary>
    /// Moves the rig and the haze to Hornet and sets the haze's size and brightness for
    /// frame <paramref name="f"/>: large while a flash is running, small otherwise.
    /// </summary>
    public void Apply(int f)
    {
        var now = p.HornetNow;
        if (rigT != null) rigT.position = new Vector3(now.x, now.y, rigT.position.z);
        float level = 0f; bool up = false;
        // For example, `Flash(10, 4)` gives levels of 0.584, 0.438, 0.292 and 0.146 on frames 10
        // to 13. On frame 14 the level falls back to 0, and the next line's threshold then
        // disables the haze.
        if (flashAt >= 0 && f >= flashAt && f < flashAt + flashFor)
        { level = Bloom * (1f - (f - flashAt) / (float)flashFor); up = true; }
        // The rig is moved before this return, so it still follows even when no haze was found.
        if (haze == null) return;
        haze.enabled = level > 0.001f;
        haze.color = new Color(0.926f, 0.926f, 0.926f, level);
        // The target size in world units, which the scaling below turns into a local scale.
        var d = up ? new Vector2(81f, 151f) : new Vector2(24f, 28f);
        var s = haze.transform.parent != null ? haze.transform.parent.lossyScale : Vector3.one;
        // The local scale is target size ÷ sprite size ÷ parent world scale, so the haze keeps
        // that world size under any parent scaling. For example, 81 ÷ 6 ÷ 1.5 = 9. The `Max(0.01)`
        // guards keep a zero size or scale from dividing by zero.
        haze.transform.localScale = new Vector3(d.x / Mathf.Max(0.01f, hazeSize.x) / Mathf.Max(0.01f, Mathf.Abs(s.x)),
            d.y / Mathf.Max(0.01f, hazeSize.y) / Mathf.Max(0.01f, Mathf.Abs(s.y)), 1f);
        haze.transform.position = new Vector3(now.x, now.y, haze.transform.position.z);
    }

    /// <summary>Hides the haze.</summary>
    public void Off()
    { if (haze != null) { haze.enabled = false; haze.color = new Color(1, 1, 1, 0); } }
}
