/*
 * Stops a dynamic body from falling below a rest height of 713 world units, lowered by Sink. It
 * snaps the body up when it is already below, and trims its fall speed when the next physics step
 * would carry it past.
 */
using UnityEngine;

namespace Vespa.Boss
{
    /// <summary>
    /// Order 1000 runs this FixedUpdate after components with a lower order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class FloorCatch : MonoBehaviour
    {
        public const float Margin = 0f;

        public float Sink;

        private Rigidbody2D body;
        private BoxCollider2D box;

        private void Awake()
        {
            body = GetComponent<Rigidbody2D>();
            box = GetComponent<BoxCollider2D>();
        }

        private void FixedUpdate()
        {
            if (!Settings.FloorCatch.Value || body == null || box == null
                || !box.enabled || body.bodyType != RigidbodyType2D.Dynamic)
            {
                return;
            }
            // Negative Sink counts as zero, so it can only lower the rest height.
            float restY = 713f - Mathf.Max(0f, Sink);
            Vector2 position = body.position;
            Vector2 velocity = body.linearVelocity;
            if (position.y < restY)
            {
                body.position = new Vector2(position.x, restY);
                if (velocity.y < 0f)
                    body.linearVelocity = new Vector2(velocity.x, 0f);
            }
            else
            {
                float step = Time.fixedDeltaTime;
                float gravity = Physics2D.gravity.y * body.gravityScale;
                // The velocity set here, plus one step of gravity, equals (restY - y) / step, so
                // by this prediction the next step ends exactly on restY.
                if (position.y + (velocity.y + gravity * step) * step < restY)
                    body.linearVelocity = new Vector2(velocity.x, (restY - position.y) / step - gravity * step);
            }
        }
    }
}
