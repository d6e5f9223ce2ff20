/*
 * Limits terrain thunks from her damagers. Harmony patches around DamageHero.OnCollisionEnter2D
 * put the colliding damager's OneThunk into a shared static for the duration of that call. A
 * postfix on GenerateTerrainThunk sets noTerrainThunk when a thunk was made inside it. OnEnable
 * clears the flag again once the damager has been off long enough.
 */
using HarmonyLib;
using UnityEngine;

namespace Vespa.Boss;

// One terrain thunk per strike: after a damager's first thunk no more are made, until
// it is enabled again after being off for at least NewStrike seconds.
internal sealed class OneThunk : MonoBehaviour
{
    public const float NewStrike = 0.1f;

    private DamageHero dh;
    /// <summary>
    /// Starts at negative infinity so the first enable always counts as a new strike.
    /// </summary>
    private float offAt = float.NegativeInfinity;
    private static OneThunk reading;

    private void Awake() { dh = GetComponent<DamageHero>(); }
    private void OnEnable()
    {
        // If it was turned off at 2.00 and back on at 2.05, the gap of 0.05 is below 0.1 and the
        // flag stays. Back on at 2.15, it is cleared.
        if (Time.time - offAt < NewStrike) return;
        // off long enough to count as a new strike: let it thunk again
        if (dh != null) dh.noTerrainThunk = false;
    }
    private void OnDisable() { offAt = Time.time; }

    public static void Init(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(DamageHero), "OnCollisionEnter2D"),
            prefix: new HarmonyMethod(typeof(OneThunk), nameof(BeforeContact)),
            postfix: new HarmonyMethod(typeof(OneThunk), nameof(AfterContact)));
        var thunk = AccessTools.Method(typeof(TerrainThunkUtils), "GenerateTerrainThunk",
            new[] { typeof(Collision2D), typeof(ContactPoint2D[]), typeof(TerrainThunkUtils.SlashDirection),
                    typeof(Vector2), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(),
                    typeof(TerrainThunkUtils.TerrainThunkConditionDelegate) });
        if (thunk != null)
            h.Patch(thunk, postfix: new HarmonyMethod(typeof(OneThunk), nameof(AfterThunk)));
        else VespaPlugin.Log.LogWarning("OneThunk: TerrainThunkUtils.GenerateTerrainThunk(Collision2D, ...) not found; her blades thunk at every wall contact");
    }

    private static void BeforeContact(DamageHero __instance)
    {
        reading = __instance != null ? __instance.GetComponent<OneThunk>() : null;
    }

    /// <summary>
    /// Cleared after each contact, so thunks made outside a damager's collision are never counted
    /// against it.
    /// </summary>
    private static void AfterContact() { reading = null; }

    private static void AfterThunk(Vector2 __result)
    {
        // A zero result is treated as no thunk made, which leaves the flag untouched.
        if (reading == null || reading.dh == null || __result == Vector2.zero) return;
        // a thunk was made: no more from this damager until its next strike
        reading.dh.noTerrainThunk = true;
    }
}
