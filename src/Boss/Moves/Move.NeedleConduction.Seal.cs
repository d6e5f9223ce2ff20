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
        private sealed partial class Glass42
        {
            /// <summary>
            /// Called every frame of the run with the seconds since all needles came in and since
            /// the activation (-1 until each has happened).
            /// </summary>
            public void SealTick50(float sinceIn, float sinceActive)
            {
                if (b50 == null || face50 == null) return;
                if (sinceIn < 0f)
                {
                    Shade50(face50Front, null, 0f);
                    Shade50(face50Back, null, 0f);
                    Shade50(rim50, null, 0f);
                    return;
                }
                // After the activation the seal stays crisp.
                float step = Mathf.Max(0.0001f, b50.ShapeHold / 3f);
                Sprite face = face50, rim = rim50Crisp;
                float alpha = 1f;
                if (sinceActive < 0f && sinceIn < step)
                {
                    face = faceSoftSmall ?? faceSoftMid ?? face50;
                    rim = rimSoftSmall ?? rimSoftMid ?? rim50Crisp;
                    alpha = b50.CloseAlphaSmall;
                }
                else if (sinceActive < 0f && sinceIn < 2f * step)
                {
                    face = faceSoftMid ?? face50;
                    rim = rimSoftMid ?? rim50Crisp;
                    alpha = b50.CloseAlphaMid;
                }
                float faceA = plinth50 ? b50.PlinthFace : 1f;
                float rimA = plinth50 ? b50.PlinthRim : 1f;
                Shade50(face50Front, face, alpha * faceA);
                Shade50(face50Back, face, alpha * faceA * b50.FaceBehind);
                Shade50(rim50, rim, alpha * rimA);
            }

            /// <summary>Sets a layer's sprite (when one is given) and its alpha.</summary>
            static void Shade50(SpriteRenderer r, Sprite s, float alpha)
            {
                if (r == null) return;
                if (s != null) r.sprite = s;
                Color c = r.color;
                r.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
            }
        }
    }
}
