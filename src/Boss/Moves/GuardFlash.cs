/*
 * Shows a one-shot starburst beside its host. Fire only queues a burst and its side. A LateUpdate
 * at a late execution order builds the flash object on first use, places and turns it by the
 * host's current sprite and side, sorts it above her renderer and plays the clip. The clip's
 * completion hides it, Stop and OnDisable hide it, and OnDestroy destroys it.
 */
using UnityEngine;
using BossKit.Core;



namespace Vespa.Boss.Moves;



/// <summary>
/// The block pose's starburst: the "Counter Flash" clip from "Lace Anim", drawn
/// against her over her own sprite. The library is looked up through
/// BossKit.Core.Library.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class GuardFlash : MonoBehaviour
{
    const string Library = "Lace Anim";
    const string Clip = "Counter Flash";
    /// <summary>
    /// Both scale and offsets are mirrored on x for a left-facing burst.
    /// </summary>
    static readonly Vector2 Scale = new Vector2(0.69f, 0.76f);

    /// <summary>Offsets from her pin for the upright block sprite and for the other one.</summary>
    static readonly Vector2 AtUpright = new Vector2(0.23f, 0.49f);
    static readonly Vector2 AtAcross = new Vector2(1.09f, 0.53f);
    /// <summary>
    /// Angles for the two poses, negated when she faces left.
    /// </summary>
    const float RotUpright = -80, RotAcross = -53;

    GameObject go;
    tk2dSpriteAnimator anim;
    tk2dSpriteAnimationClip clip;
    MeshRenderer body;
    bool pending;
    bool right;


    /// <summary>
    /// One instance per host object: a second AddComponent of the same type would
    /// be a second LateUpdate and a second sheet on her.
    /// </summary>
    public static GuardFlash On(GameObject her) =>
        her.GetComponent<GuardFlash>() ?? her.AddComponent<GuardFlash>();

    /// <summary>Queues a burst; it is placed and played in the next LateUpdate.</summary>
    public void Fire(bool facingRight)
    {
        right = facingRight;
        pending = true;
    }

    /// <summary>Drops a queued burst and hides a running one.</summary>
    public void Stop()
    {
        pending = false;
        if (go != null)
        {
            go.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the flash object once. When the library or clip is missing it logs a warning and
    /// returns false, and does so again on each later burst.
    /// </summary>
    bool Make()
    {
        if (go != null)
        {
            return true;
        }

        tk2dSpriteAnimation library = BossKit.Core.Library.Get(Library);
        clip = library != null ? library.GetClipByName(Clip) : null;
        if (library == null || clip == null || clip.frames.Length == 0)
        {
            VespaPlugin.Log.LogWarning($"guard flash: no {Clip} in {Library}");
            return false;
        }

        go = new GameObject("Vespa Guard Flash");
        // The sprite starts on the clip's first frame's collection and id.
        tk2dBaseSprite.AddComponent<tk2dSprite>(go, clip.frames[0].spriteCollection, clip.frames[0].spriteId);
        anim = go.AddComponent<tk2dSpriteAnimator>();
        anim.Library = library;
        // Hides the flash when the clip finishes.
        anim.AnimationCompleted = (a, _) => a.gameObject.SetActive(false);
        body = GetComponent<MeshRenderer>();
        go.SetActive(false);
        return true;
    }

    void LateUpdate()
    {
        if (!pending)
        {
            return;
        }
        // Cleared before building, so a failed build is not retried every frame.
        pending = false;

        if (!Make() || go == null || anim == null || clip == null)
        {
            return;
        }

        float sy = right ? 1 : -1;
        tk2dBaseSprite sprite = GetComponent<tk2dBaseSprite>();
        // Only the block0000 drawing counts as upright; any other sprite, or none, uses the across
        // offsets.
        bool upright = sprite != null && sprite.CurrentSprite != null && sprite.CurrentSprite.name == "block0000";
        Vector2 at = upright ? AtUpright : AtAcross;
        Vector3 p = transform.position;
        // Placed slightly lower in z than her, at her pin plus the mirrored offset.
        go.transform.position = new Vector3(p.x + at.x * sy, p.y + at.y, p.z - 0.05f);
        go.transform.rotation = Quaternion.Euler(0, 0, (upright ? RotUpright : RotAcross) * sy);
        go.transform.localScale = new Vector3(Scale.x * sy, Scale.y, 1);
        if (body != null)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.sortingLayerID = body.sortingLayerID;
                // Same sorting layer as her and one order higher, so it draws above her.
                r.sortingOrder = body.sortingOrder + 1;
            }
        }
        go.SetActive(true);
        // Plays from frame 0 at the clip's own rate, restarting a burst already running.
        anim.Play(clip, 0, clip.fps);
    }

    void OnDisable()
    {
        Stop();
    }

    void OnDestroy()
    {
        if (go != null)
        {
            Destroy(go);
        }
    }
}
