/*
 * Camera shakes by name, as the game names its own: Small, Average, Big and EnemyKill shakes, each
 * with a Quick form that is shorter. Do shakes the main camera for a hit or a landing at the given
 * object; an object far out of the camera's sight shakes nothing. The shake is an offset the
 * camera carries for a moment, taken off each frame before the game places the camera and put
 * back after, so it never drifts the view.
 */
using System;
using UnityEngine;

namespace BossKit.Core;

static class Shake
{
    /// <summary>Past this distance from the camera's centre, in units, a shake's source is out of sight.</summary>
    const float Reach = 30f;

    /// <summary>
    /// Shakes the camera as <paramref name="name"/> says, for something at
    /// <paramref name="near"/>. An unknown name shakes as an average one.
    /// </summary>
    public static void Do(string name, GameObject near)
    {
        if (string.IsNullOrEmpty(name) || !Kit.Enabled()) return;
        var cam = Camera.main;
        if (cam == null) return;
        if (near != null)
        {
            Vector2 from = near.transform.position;
            Vector2 centre = cam.transform.position;
            if (Vector2.Distance(from, centre) > Reach) return;
        }
        var (size, seconds) = Of(name);
        var shaker = cam.GetComponent<Shaker>() ?? cam.gameObject.AddComponent<Shaker>();
        shaker.Begin(size, seconds);
        Kit.Note($"shake: {name} ({size:0.##} u for {seconds:0.##} s)");
    }

    /// <summary>How far and how long a named shake moves the camera.</summary>
    static (float size, float seconds) Of(string name)
    {
        var size = Has(name, "Small") ? 0.08f
            : Has(name, "Big") ? 0.35f
            : Has(name, "EnemyKill") ? 0.25f
            : 0.16f;
        var seconds = Has(name, "Quick") ? 0.12f : Has(name, "EnemyKill") ? 0.25f : 0.3f;
        return (size, seconds);
    }

    static bool Has(string name, string word) => name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>On the camera: a decaying random offset, the larger of any shakes running.</summary>
    sealed class Shaker : MonoBehaviour
    {
        float size;
        float seconds;
        float left;
        Vector3 applied;
        readonly System.Random rng = new();

        public void Begin(float newSize, float newSeconds)
        {
            // A smaller shake during a larger one does not cut it short.
            var now = left > 0f ? size * (left / seconds) : 0f;
            if (newSize < now) return;
            size = newSize;
            seconds = Mathf.Max(0.01f, newSeconds);
            left = seconds;
        }

        void Update()
        {
            // Off before the game places the camera this frame.
            transform.position -= applied;
            applied = Vector3.zero;
        }

        void LateUpdate()
        {
            if (left <= 0f) return;
            left -= Time.deltaTime;
            var strength = size * Mathf.Clamp01(left / seconds);
            applied = new Vector3(((float)rng.NextDouble() * 2f - 1f) * strength, ((float)rng.NextDouble() * 2f - 1f) * strength, 0f);
            transform.position += applied;
        }

        void OnDisable()
        {
            transform.position -= applied;
            applied = Vector3.zero;
            left = 0f;
        }
    }
}
