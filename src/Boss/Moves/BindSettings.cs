/*
 * Holds one run's worth of Mask Bind settings as plain fields. MaskBind sets every field from its
 * config entries each time the bind starts, then hands the instance to NeedleConduction.StartBind.
 * Each run therefore works from a snapshot, and a config change made during a run waits for the
 * next bind.
 */
using BossKit.Core;
using BossKit.World;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    internal sealed class BindSettings
    {
        public float Scale = 1.3f;
        public float Exit = 0.2f;
        public float Up = 0.25f;
        public float UpAir = 0.3f;
        /// <summary>
        /// One sixth of a second is two drawings at the clip's 12 a second before the fling
        /// triggers.
        /// </summary>
        public float ShapeHold = 1f / 6f;
        public float FaceBehind = 0.58f;
        public float FlashScale = 1.6f;
        public float GlowSeconds = 0.43333334f;
        public float GlowEnd = 1.9f;
        public float ThunkAt = 0.15f;
        public float CurseAfter = 0.1f;
        public float ThunkVolume = 0.74f;
        public float CurseVolume = 2f;                  // (over 1 it plays twice on one player: at most 2)
        public float NeedleVolume = 1f;
        public float CloseBlurMid = 3f;
        public float CloseBlurSmall = 9f;
        public float CloseAlphaMid = 0.5f;
        public float CloseAlphaSmall = 0.22f;
        public int Embers = 28;
        public float EmberBorn = 1.4f;
        public float EmberSpeedMin = 2f;                 // u/s
        /// <summary>
        /// With drag 2.5, an ember thrown at 5 u/s coasts about 5 / 2.5 = 2 u before it stalls.
        /// </summary>
        public float EmberSpeedMax = 5f;
        public float EmberDrag = 2.5f;                   // ...losing this share of their speed a second
        public float EmberRise = 0.15f;
        public float EmberLifeMin = 1.6f;                // s
        public float EmberLifeMax = 2.4f;
        public float EmberSizeMin = 0.5f;
        public float EmberSizeMax = 0.8f;                // u
        public float EmberAlpha = 0.85f;
        public float RecoveryLean = 5f;
        public float PlinthFace = 0.15f;
        public float PlinthRim = 0.65f;
        public int PlinthBand = 19;                      // ...trimmed as a disc inside the cell's rim, so it never reads as a square
    }
}
