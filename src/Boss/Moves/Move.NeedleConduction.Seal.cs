/*
 * The seal's close, frame by frame: once every needle is in, the glass cell's face and rim come in
 * blurred and faint and sharpen in three even steps over the shape hold (the small blur, then the
 * mid blur, then the crisp art), each step at its own alpha from the bind's settings. A plinth
 * keeps its own face and rim strengths, and the face drawn behind the hero is dimmed by
 * FaceBehind. Before the needles are all in, the layers stay hidden.
 */
using UnityEngine;

namespace Vespa.Boss.Moves
{
    internal sealed partial class NeedleConduction
    {
        private sealed partial class Glass
        {
            /// <summary>
            /// Called every frame of the run with the seconds since all needles came in and since
            /// the activation (-1 until each has happened).
            /// </summary>
            public void SealTick(float sinceIn, float sinceActive)
            {
                if (bind == null || faceCrisp == null) return;
                if (sinceIn < 0f)
                {
                    Shade(faceFront, null, 0f);
                    Shade(faceBack, null, 0f);
                    Shade(rimOver, null, 0f);
                    return;
                }
                // After the activation the seal stays crisp.
                float step = Mathf.Max(0.0001f, bind.ShapeHold / 3f);
                Sprite face = faceCrisp, rim = rimCrisp;
                float alpha = 1f;
                if (sinceActive < 0f && sinceIn < step)
                {
                    face = faceSoftSmall ?? faceSoftMid ?? faceCrisp;
                    rim = rimSoftSmall ?? rimSoftMid ?? rimCrisp;
                    alpha = bind.CloseAlphaSmall;
                }
                else if (sinceActive < 0f && sinceIn < 2f * step)
                {
                    face = faceSoftMid ?? faceCrisp;
                    rim = rimSoftMid ?? rimCrisp;
                    alpha = bind.CloseAlphaMid;
                }
                float faceA = plinth ? bind.PlinthFace : 1f;
                float rimA = plinth ? bind.PlinthRim : 1f;
                Shade(faceFront, face, alpha * faceA);
                Shade(faceBack, face, alpha * faceA * bind.FaceBehind);
                Shade(rimOver, rim, alpha * rimA);
            }

            /// <summary>Sets a layer's sprite (when one is given) and its alpha.</summary>
            static void Shade(SpriteRenderer r, Sprite s, float alpha)
            {
                if (r == null) return;
                if (s != null) r.sprite = s;
                Color c = r.color;
                r.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
            }
        }
    }
}
