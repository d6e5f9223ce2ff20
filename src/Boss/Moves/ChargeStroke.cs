/*
 * Registers load requests for an animation library and three audio clips, and builds a fading
 * full-screen white flash. ScreenFlash sizes a sprite object to the camera view, draws it above
 * the boss's mesh and hands it to a Fade component, which lowers its alpha each frame and then
 * destroys it. One 4x4 white sprite is built lazily and reused by each flash.
 */
using BepInEx.Configuration;
using BossKit.Boss;
using BossKit.Core;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using BossKit.World;

namespace Vespa.Boss.Moves
{
    /// <summary>
    /// Charge stroke: requests the borrowed animation library and sounds, and provides a
    /// full-screen white flash.
    /// </summary>
    static class ChargeStroke
    {
        const string Library = "Song Knight Anim";

        public static void Bind(ConfigFile c, string section)
        {
            // Fully qualified because inside this class the bare name Library resolves to the
            // string constant.
            BossKit.Core.Library.Ask(Library);
            Borrow.Ask<AudioClip>("song_knight_white_cross_attack_big_burst", "sfxstatic_assets_areasong");
            Borrow.Ask<AudioClip>("hornet_needle_art_release_burst", "herosfxstatic_assets_all");
            Borrow.Ask<AudioClip>("hornet_reaper_needle_art", "herosfxstatic_assets_all");
        }

        static Sprite white;
        static Sprite White()
        {
            // Unity's null check also fails for a destroyed sprite, so a new one is built then.
            if (white != null) return white;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Vespa White", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[16]; for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply(false);
            // At 4 pixels per unit the 4-pixel sprite is one world unit wide, so localScale equals
            // world size.
            return white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f), 4);
        }

        /// <summary>A full-screen white veil that starts at the given alpha and fades
        /// out over the given seconds.</summary>
        public static void ScreenFlash(Kit k, float alpha, float seconds)
        {
            var cam = GameCameras.instance != null ? GameCameras.instance.mainCamera : Camera.main;
            if (cam == null) return;
            // The distance from the camera to the z = 0 plane, so both corners land on that plane;
            // a camera at z = -38 gives 38.
            float depth = -cam.transform.position.z;
            var lo = cam.ViewportToWorldPoint(new Vector3(0, 0, depth));
            var hi = cam.ViewportToWorldPoint(new Vector3(1, 1, depth));
            var fl = new GameObject("Vespa Screen Flash");
            fl.transform.position = new Vector3((lo.x + hi.x) * .5f, (lo.y + hi.y) * .5f, -1);
            // Oversized by 10 percent so the edges stay covered; a view 20 units wide gives 22.
            fl.transform.localScale = new Vector3((hi.x - lo.x) * 1.1f, (hi.y - lo.y) * 1.1f, 1);
            var sr = fl.AddComponent<SpriteRenderer>(); sr.sprite = White();
            var mr = k.Self.GetComponent<MeshRenderer>();
            // Sorting 100 above the boss's mesh puts the flash in front of it.
            if (mr != null) { sr.sortingLayerID = mr.sortingLayerID; sr.sortingOrder = mr.sortingOrder + 100; }
            fl.AddComponent<Fade>().Begin(sr, alpha, seconds, 0f);
        }

        /// <summary>Veil decay; destroys its game object once fully faded.</summary>
        sealed class Fade : MonoBehaviour
        {
            SpriteRenderer r; float a0, life, t, hold;
            public void Begin(SpriteRenderer sr, float alpha, float seconds, float holdFor)
            { r = sr; a0 = alpha; life = Mathf.Max(.02f, seconds); hold = holdFor; r.color = new Color(1, 1, 1, alpha); }
            void Update()
            {
                t += Time.deltaTime;
                // Before hold has passed, rise clamps to 0; with alpha 0.8 over 1 second, alpha is
                // 0.6 at 0.25 seconds.
                var rise = Mathf.Clamp01((t - hold) / life);
                if (r != null) r.color = new Color(1, 1, 1, a0 * (1 - rise));
                if (rise >= 1) Destroy(gameObject);
            }
        }
    }
}
