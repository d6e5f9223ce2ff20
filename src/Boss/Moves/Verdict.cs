/*
 * Drives a boss's vanish-and-return moves and the effects around her finisher. TPOut keeps static
 * state: whether she is gone, the X where she left, and a queued return Way. It builds the text
 * move scripts that Flow runs, and registers one Flow link per seam whose gate and script call
 * delegates that other code can replace. TPSpot picks a return X near the hero by random tries
 * inside the room. VerdictBlack fades a sprite that covers the camera view, and VerdictFrame pins
 * the camera to one X until released. WentOut sets the gone state, SetIn queues a return, TakeIn
 * or Wrap consume it, and CameIn clears everything.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using Vespa.World;

namespace Vespa.Boss.Moves;

internal static class TPOut
{
    private static string ChargeFallStop => "tele_slash0015!keep+grav=0+brake=0.75,0.75+lock+fxstop=vespa.charge.chain:3 tele_slash0016!keep:4 ";

    internal const string Hop = "jump0001!keep+airhop=land,tp,0,3,here:1 ";

    internal const string HopTurned = "jump0001!keep+airhop=land,tp,0,3,here,turn:1 ";

    private const string HopOut = "jump0001!keep+airhop=out,here:1 ";

    private const string HopOutTurned = "jump0001!keep+airhop=out,here,turn:1 ";

    private const string DPTop = "attack_uppercut0008!keep+grav=0+brake=1,0.75:6 ";

    private const string DashFlipTop = "ddspin6!keep+grav=0+brake=0.75,0.75+lock:4 ddstance!keep:3 ";

    private const string AerialDashStop = "ddflat!keep+grav=0+brake=0.75,0.75+lock:4 ddstance!keep:4 ddstandup!keep+rot=0:2 ";

    private const string DoubleSlashStop = "tele_slash0015!keep+grav=0+brake=0.75,0.75+lock:3 tele_slash0016!keep:4 ";

    private const string SomersaultTop = "ddstance!keep+grav=0+brake=0.75,0.75+lock:3 ";

    internal static bool Gone { get; private set; }

    internal static float LeftX { get; private set; }

    internal static Way In { get; private set; }

    /// <summary>
    /// Script matches entries by Seam, and Register turns each entry into a Flow link keyed by
    /// Link. Turned selects the turned hop variant. Join is a delegate, so the charge-fall entry
    /// reads ChargeFallStop each time it runs.
    /// </summary>
    private static readonly (string Link, string Seam, Func<string> Join, bool Turned, string About)[] Joins = new (string, string, Func<string>, bool, string)[]
    {
        ("TPOutDP", "dp.crest", () => DPTop,
            false, "The DP's top: her top drawing, then her hop out."),
        ("TPOutDashFlip", "dd.gather", () => DashFlipTop,
            true, "Her dash's flip at its top: her last ball, her stance, then her hop out."),
        ("TPOutAerialDash", "dd.air", () => AerialDashStop,
            true, "Her aerial dash missed: her shot route's stop, then her hop out."),
        ("TPOutDoubleSlash", "ds.end", () => DoubleSlashStop,
            true, "Both cuts of her double slash missed: her slash's last two drawings, then her hop out."),
        ("TPOutChargeFall", "ds.chargefall", () => ChargeFallStop,
            true, "Both cuts of her double slash missed with the chained charge lit: ds.end's join (the charge put out), then her hop out."),
        ("TPOutSomersaultTop", "som.top", () => SomersaultTop,
            true, "The air throw's or aerial volley's somersault at its top: her last ball, her dash stance, then her hop out.")
    };

    /// <summary>
    /// Cleared by CameIn together with the gone state.
    /// </summary>
    internal static string Next;

    /// <summary>
    /// The default returns false, so every registered link's gate stays shut until this is
    /// reassigned.
    /// </summary>
    internal static Func<Kit, string, Flow.Now, bool> RouteAt = (Kit k, string seam, Flow.Now now) => false;

    /// <summary>
    /// With the default false, HopFor returns the "land,tp" hops rather than the "out" hops.
    /// </summary>
    internal static Func<bool> BrainLive = () => false;

    /// <summary>
    /// The default asks for a spot 7 to 9 units from the hero, with the first tries on the side of
    /// the hero away from where she left. Only the X of the result is returned.
    /// </summary>
    internal static Func<Kit, float, float> LandingSpot = (Kit k, float left) =>
    {
        TPSpot.Ask a = new TPSpot.Ask
        {
            For = "landing (film)",
            Lo = 7f,
            Hi = 9f,
            Left = left,
            FarFirst = true
        };
        return TPSpot.Find(k, a).X;
    };

    internal static Func<Kit, bool> AfterIn = (Kit k) => true;

    /// <summary>
    /// -1 means no vanish is stamped. MarkGone sets it and Reappears resets it.
    /// </summary>
    private static int goneFrame = -1;

    private static float goneTime;

    internal static void WentOut(float x)
    {
        Gone = true;
        // Drops any queued return, so a Way set before this vanish cannot be consumed after it.
        In = null;
        LeftX = x;
        MarkGone();
    }

    internal static void MarkGone()
    {
        goneFrame = UnityEngine.Time.frameCount;
        goneTime = UnityEngine.Time.time;
    }

    internal static void Reappears(Kit k, string hop)
    {
        // With nothing stamped this returns early, so a second call does nothing. Her teleport
        // in ends the gone state.
        if (goneFrame < 0)
        {
            return;
        }
        goneFrame = -1;
        CameIn();
    }

    internal static void SetIn(Way w)
    {
        In = w;
    }

    /// <summary>
    /// Hands back the queued Way only when its Move matches and, if kind is given, its Kind
    /// matches; a returned Way is cleared so it is used once. Example: In = {Move "slash", Kind
    /// "air"}; TakeIn("slash", "land") returns null and In stays queued.
    /// </summary>
    internal static Way TakeIn(string move, string kind = null)
    {
        if (In == null || In.Move != move || kind != null && In.Kind != kind)
        {
            return null;
        }
        Way w = In;
        In = null;
        return w;
    }

    internal static void CameIn()
    {
        Gone = false;
        In = null;
        Next = null;
    }

    private static string N(float v)
    {
        // The invariant culture keeps a dot as the decimal separator in any locale, and "0.###"
        // allows at most three decimals: 12.34567 gives "12.346" and 5 gives "5".
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    internal static string LandIn(float x)
    {
        return "tele_in0000+airhop=inonly,land,at," + N(x) + ",3:1 ";
    }

    internal static string AirIn(float x, float up)
    {
        return "tele_in0000+airhop=inonly,diag,at," + N(x) + "," + N(up) + ":1 ";
    }

    internal static string Wrap(Kit k, string move, string src)
    {
        // A script that already carries its own "airhop=inonly" entry is returned as is, so no
        // second entry is added.
        if (src.Contains("airhop=inonly"))
        {
            return src;
        }
        // This consumes a matching Way of any kind, but only a "land" Way puts its X into the
        // entry. An "air" Way is used up and the default entry follows.
        Way w = TakeIn(move);
        if (w != null && w.Kind == "land")
        {
            return LandIn(w.X) + src;
        }
        return "tele_in0000+airhop=inonly,land,tp,0,3:1 " + src;
    }

    /// <summary>
    /// The first entry whose Seam matches wins; an unknown seam gets the plain hop.
    /// </summary>
    internal static string Script(string seam)
    {
        for (int i = 0; i < Joins.Length; i++)
        {
            if (Joins[i].Seam == seam)
            {
                return Joins[i].Join() + HopFor(Joins[i].Turned);
            }
        }
        return Hop;
    }

    /// <summary>
    /// Picks one of four hops: the live flag chooses "out" over "land,tp", and turned adds "turn".
    /// </summary>
    private static string HopFor(bool turned)
    {
        if (!BrainLive())
        {
            if (!turned)
            {
                return Hop;
            }
            return HopTurned;
        }
        if (!turned)
        {
            return HopOut;
        }
        return HopOutTurned;
    }

    internal static void Register()
    {
        (string, string, Func<string>, bool, string)[] joins = Joins;
        for (int i = 0; i < joins.Length; i++)
        {
            // Each iteration deconstructs into its own locals, so each gate and script lambda
            // captures its own seam, join and turned.
            var (key, seam, join, turned, about) = joins[i];
            // The Key check means calling Register again adds no duplicate links. Insert at 0 puts
            // these links ahead of those already in the list.
            if (!Flow.Links.Exists((Flow.Link l) => l.Key == key))
            {
                Flow.Links.Insert(0, new Flow.Link
                {
                    Key = key,
                    Seam = seam,
                    Default = "Gate",
                    About = about,
                    Gate = ((Kit k, Flow.Now now) => RouteAt(k, seam, now)),
                    Script = ((Kit k, Flow.Now now) =>
                    {
                        BrainLive();
                        return join() + HopFor(turned);
                    })
                });
            }
        }
    }

    internal sealed class Way
    {
        public float X;

        public float Up;

        public string Move = "";

        public string Kind = "land";
    }
}
internal static class TPSpot
{
    /// <summary>
    /// Lo and Hi bound the distance from the hero and may come in either order. Margin insets the
    /// room edges. Guard is the minimum distance from the hero. Self is the minimum distance from
    /// Left on pass 1; SelfLast can lower it on pass 2.
    /// </summary>
    internal sealed class Ask
    {
        public string For = "";

        public float Lo;

        public float Hi;

        public float Left;

        public bool FarFirst;

        public Func<float, bool> Fits;

        public float Margin = 1.5f;

        public float Guard = 6f;

        public float Self = 4f;

        public float SelfLast = 3f;
    }

    /// <summary>
    /// Walls, Near, Self and Unfit count rejected candidates by reason. Pass is 1 or 2 for a hit
    /// and 0 for the fallback.
    /// </summary>
    internal struct Got
    {
        public float X;

        public float Hornet;

        public float Gap;

        public float Moved;

        public int Tried;

        public int Pass;

        public int Walls;

        public int Near;

        public int Self;

        public int Unfit;

        public bool Terminal;

        public bool TerminalWall;

        public int Frame;
    }

    internal const int Tries = 100;

    internal static Got Find(Kit k, Ask a)
    {
        Got g = new Got
        {
            Hornet = k.HeroPos.x,
            Frame = UnityEngine.Time.frameCount
        };
        float hornet = g.Hornet;
        float lo = k.Left + a.Margin;
        float hi = k.Right - a.Margin;
        // Example: hero at 20 and Left at 15 give farSide = +1, so far-first candidates fall at 27 to
        // 29.
        float farSide = (!(hornet >= a.Left)) ? (-1f) : 1f;
        float near = Mathf.Min(a.Lo, a.Hi);
        float far = Mathf.Max(a.Lo, a.Hi);
        for (int pass = 1; pass <= 2; pass++)
        {
            // With the defaults, pass 2 relaxes the distance from Left from 4 to min(4, 3) = 3.
            float floor = ((pass == 1) ? a.Self : Mathf.Min(a.Self, a.SelfLast));
            // Up to 100 candidates per pass, over two passes.
            for (int t = 0; t < Tries; t++)
            {
                g.Tried++;
                // With FarFirst, the first 50 tries of each pass go to the far side; the rest pick
                // a side by coin toss.
                float dir = ((a.FarFirst && t < 50) ? farSide : ((UnityEngine.Random.value < 0.5f) ? 1f : (-1f)));
                float x = hornet + dir * UnityEngine.Random.Range(near, far);
                // Checks run in order and a candidate is counted only under its first failure, so
                // one outside the walls and near the hero counts only as Walls.
                if (x < lo || x > hi)
                {
                    g.Walls++;
                }
                else if (Mathf.Abs(x - hornet) < a.Guard)
                {
                    g.Near++;
                }
                else if (Mathf.Abs(x - a.Left) < floor)
                {
                    g.Self++;
                }
                else if (a.Fits != null && !a.Fits(x))
                {
                    g.Unfit++;
                }
                else
                {
                    g.X = x;
                    g.Pass = pass;
                    return Done(g, a);
                }
            }
        }
        // The fallback skips the Self and Fits checks. It clamps Left into the room and, if that
        // is within Guard of the hero, takes the wall farther from the hero. Example: lo 2, hi 30,
        // hero 10, Left 12: 12 is within 6 of 10, and |2-10| = 8 < |30-10| = 20, so X = 30.
        g.Terminal = true;
        g.Pass = 0;
        float fallbackX = Mathf.Clamp(a.Left, lo, hi);
        if (Mathf.Abs(fallbackX - hornet) < a.Guard)
        {
            g.TerminalWall = true;
            fallbackX = ((Mathf.Abs(lo - hornet) >= Mathf.Abs(hi - hornet)) ? lo : hi);
        }
        g.X = fallbackX;
        return Done(g, a);
    }

    private static Got Done(Got g, Ask a)
    {
        g.Gap = Mathf.Abs(g.X - g.Hornet);
        g.Moved = Mathf.Abs(g.X - a.Left);
        return g;
    }

    /// <summary>
    /// One log line per search. terminal reads "no", "where-she-left" or "far-wall".
    /// </summary>
    internal static string Say(Got g, Ask a)
    {
        return string.Format("tp spot: {0}: hornet={1:0.00} band={2:0.#}-{3:0.#} left={4:0.00} far_first={5} x={6:0.00} gap={7:0.00} moved={8:0.00} tried={9} pass={10} ", a.For, g.Hornet, a.Lo, a.Hi, a.Left, a.FarFirst ? 1 : 0, g.X, g.Gap, g.Moved, g.Tried, g.Pass) + string.Format("rejects walls={0} hornet<{1:0.#}={2} self={3} unfit={4} terminal={5} frame={6}", g.Walls, a.Guard, g.Near, g.Self, g.Unfit, g.Terminal ? (g.TerminalWall ? "far-wall" : "where-she-left") : "no", g.Frame);
    }
}
internal sealed class VerdictBlack
{
    private readonly GameObject go;

    private readonly SpriteRenderer r;

    private readonly Color rgb;

    /// <summary>
    /// Shared by all overlays and built once.
    /// </summary>
    private static Sprite plain;

    private VerdictBlack(GameObject go, SpriteRenderer r, Color rgb)
    {
        this.go = go;
        this.r = r;
        this.rgb = rgb;
    }

    private static Sprite Plain()
    {
        // Unity's bool conversion is false for a destroyed object, so a destroyed sprite is
        // rebuilt.
        if ((bool)plain)
        {
            return plain;
        }
        // An all-white texture lets the renderer color alone set the tint. At 4 pixels per unit
        // the sprite is one world unit wide, so localScale equals its world size.
        Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false)
        {
            name = "Vespa Verdict Black",
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] px = new Color32[16];
        for (int i = 0; i < px.Length; i++)
        {
            px[i] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
        }
        t.SetPixels32(px);
        t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return plain = Sprite.Create(t, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
    }

    public static VerdictBlack Make(Color? tint = null)
    {
        Color rgb = tint ?? Color.black;
        // Without a tint the overlay is black; any tint gets the White name.
        GameObject go = new GameObject((tint == null) ? "Vespa Verdict Black" : "Vespa Verdict White");
        SpriteRenderer r = go.AddComponent<SpriteRenderer>();
        r.sprite = Plain();
        // Starts fully transparent.
        r.color = new Color(rgb.r, rgb.g, rgb.b, 0f);
        // Last sorting layer with a very high order, so it draws over other sprites on that layer.
        SortingLayer[] layers = SortingLayer.layers;
        if (layers.Length != 0)
        {
            r.sortingLayerID = layers[layers.Length - 1].id;
        }
        r.sortingOrder = 32000;
        VerdictBlack black = new VerdictBlack(go, r, rgb);
        black.Follow();
        return black;
    }

    public void Set(float alpha)
    {
        if (!(go == null))
        {
            r.color = new Color(rgb.r, rgb.g, rgb.b, Mathf.Clamp01(alpha));
            // The renderer is off at zero, so a faded-out overlay costs nothing. The check uses
            // the unclamped alpha, so a negative value also hides it.
            r.enabled = alpha > 0f;
            Follow();
        }
    }

    private void Follow()
    {
        Camera cam = ((!GameCameras.instance) ? Camera.main : GameCameras.instance.mainCamera);
        if (!(cam == null) && !(go == null))
        {
            // The distance from the camera to the z = 0 plane, where the view corners are
            // measured.
            float dist = (0f - cam.transform.position.z);
            Vector3 lo = cam.ViewportToWorldPoint(new Vector3(0f, 0f, dist));
            Vector3 hi = cam.ViewportToWorldPoint(new Vector3(1f, 1f, dist));
            go.transform.position = new Vector3((lo.x + hi.x) * 0.5f, (lo.y + hi.y) * 0.5f, -1f);
            // Twice the visible size centered on the view, so the overlay still covers the screen
            // while the camera moves between Set calls.
            go.transform.localScale = new Vector3((hi.x - lo.x) * 2f, (hi.y - lo.y) * 2f, 1f);
        }
    }

    public void Destroy()
    {
        if (go != null)
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}
internal sealed class VerdictFrame
{
    private readonly GameObject go;

    public readonly float X;

    private VerdictFrame(GameObject go, float x)
    {
        this.go = go;
        X = x;
    }

    /// <summary>
    /// Midpoint of hero and boss, clamped to the room's camera range. Example: hold 10, boss 20,
    /// range 12 to 40 gives 15; with max 14 it gives 14.
    /// </summary>
    internal static float FrameX(float holdX, float vespaX, float min, float max)
    {
        return Mathf.Clamp((holdX + vespaX) * 0.5f, min, max);
    }

    public static VerdictFrame Hold(Kit k, float holdX, float vespaX, string why)
    {
        CameraController cc = ((!GameCameras.instance) ? null : GameCameras.instance.cameraController);
        CameraLockArea window = Room.Window ?? (cc ? cc.CurrentLockArea : null);
        // Returns null when there is no camera controller or no lock area to copy.
        if (!cc || !window)
        {
            return null;
        }
        float x = FrameX(holdX, vespaX, window.cameraXMin, window.cameraXMax);
        GameObject go = new GameObject("Vespa Verdict Camera Frame");
        // Created inactive and switched on only after its fields are set.
        go.SetActive(value: false);
        // Put in the same scene as the lock area it overrides.
        if (window.gameObject.scene.IsValid())
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, window.gameObject.scene);
        }
        CameraLockArea area = go.AddComponent<CameraLockArea>();
        area.positionSpace = Space.World;
        // Equal min and max fix the camera's X; the vertical limits and look settings are copied
        // from the window.
        area.cameraXMin = (area.cameraXMax = x);
        area.cameraYMin = window.cameraYMin;
        area.cameraYMax = window.cameraYMax;
        area.lookYMin = window.lookYMin;
        area.lookYMax = window.lookYMax;
        area.preventLookUp = window.preventLookUp;
        area.preventLookDown = window.preventLookDown;
        // One above both the window's priority and Room.LockPriority, so this area wins.
        area.priority = Mathf.Max(window.priority, Room.LockPriority) + 1;
        go.SetActive(value: true);
        cc.LockToArea(area);
        return new VerdictFrame(go, x);
    }

    public void Release(Kit k, string why)
    {
        if (!(go == null))
        {
            // Object.Destroy takes effect only at the end of the frame, so deactivating first
            // drops the lock area at once.
            go.SetActive(value: false);
            UnityEngine.Object.Destroy(go);
        }
    }
}
