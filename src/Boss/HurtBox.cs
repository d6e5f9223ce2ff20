/*
 * Keeps the boss's hit collider matched to the sprite frame being shown, and drives a child
 * trigger that deals contact damage. Each LateUpdate runs three steps in a fixed order. Apply
 * rebuilds the hit box when the frame name or the per-drawing setting changes, then lifts the box
 * so its bottom sits no lower than PlantLowest relative to the origin. FloorClear then raises the
 * box above world height 711, and Touch sizes the damage trigger from the result. Both lifts are
 * stored so each can be taken back out before the box is rebuilt, which keeps them from piling up
 * across frames.
 */
using UnityEngine;

namespace Vespa.Boss
{
    /// <summary>
    /// Expects a tk2dBaseSprite and a BoxCollider2D on the same object; without the collider every
    /// step does nothing, and without the sprite Apply does nothing.
    /// </summary>
    internal sealed class HurtBox : MonoBehaviour
    {
        private tk2dBaseSprite sprite;
        private BoxCollider2D box;
        /// <summary>
        /// Frame name and mode used at the last rebuild; Apply skips all work while both still
        /// match the current ones.
        /// </summary>
        private string shown;
        private bool perDrawing;

        /// <summary>
        /// MakeTouch creates the contact child under this name and Touch finds it by the same name,
        /// so the two must stay equal.
        /// </summary>
        public const string TouchName = "Body Damager";
        /// <summary>
        /// Fractions used when Touch derives the contact area from the hit box: 82% of its width
        /// and 74% of its height, hung 0.07 local units below its top edge.
        /// </summary>
        public const float TouchWide = 0.82f;
        public const float TouchTall = 0.74f;
        public const float TouchTopDown = 0.07f;

        /// <summary>
        /// Cached on the first lookup in Touch that finds a collider; until then Touch searches
        /// again each frame.
        /// </summary>
        private BoxCollider2D touch;
        private DamageHero touchHurt;
        /// <summary>
        /// Contact rect from TouchBoxes for the current frame, packed as offset x, offset y, width,
        /// height. It is set on each rebuild from a table rect and cleared when falling back to the
        /// default box.
        /// </summary>
        private Vector4? touchFit;
        /// <summary>
        /// Local y amounts that Plant and FloorClear last added to box.offset. Each is subtracted
        /// before its step reruns, and Touch adds both to touchFit so the contact area moves with
        /// the hit box.
        /// </summary>
        private float plantLift;
        private float floorLift;

        /// <summary>
        /// Lowest allowed bottom of the hit box, in world units measured from the object's origin
        /// along world y; NaN turns planting off.
        /// </summary>
        public float PlantLowest = float.NaN;

        private void Awake()
        {
            sprite = GetComponent<tk2dBaseSprite>();
            box = GetComponent<BoxCollider2D>();
        }

        /// <summary>
        /// Apply comes first because it rebuilds the box. FloorClear then lifts that result, and
        /// Touch runs last so it copies the final size and offset. LateUpdate runs after every
        /// Update of the frame.
        /// </summary>
        private void LateUpdate()
        {
            Apply(false);
            FloorClear();
            Touch();
        }

        /// <summary>
        /// Builds the contact-damage child under root and returns its DamageHero. The trigger
        /// starts with the default Body box and Touch reshapes it later. Touch only finds it when
        /// root is the object carrying this component, because transform.Find looks up children by
        /// name.
        /// </summary>
        public static DamageHero MakeTouch(GameObject root)
        {
            GameObject touchObject = new GameObject(TouchName) { layer = 22 };
            // Keeping local values with a zero local position puts the child on root's origin, so
            // offsets in root-local units line up with the hit box.
            touchObject.transform.SetParent(root.transform, false);
            touchObject.transform.localPosition = Vector3.zero;
            BoxCollider2D collider = touchObject.AddComponent<BoxCollider2D>();
            // A trigger reports overlaps without pushing the player.
            collider.isTrigger = true;
            collider.size = Body.BoxSize;
            collider.offset = Body.BoxOffset;
            DamageHero hurt = touchObject.AddComponent<DamageHero>();
            hurt.damageDealt = 2;
            hurt.hazardType = GlobalEnums.HazardType.NON_HAZARD;
            hurt.canClashTink = false;
            Body.FillEvents(hurt);
            return hurt;
        }

        /// <summary>
        /// Shapes the contact trigger from the hit box as Apply and FloorClear left it, choosing
        /// one of three modes: stored fit, derived from the box, or an exact copy.
        /// </summary>
        private void Touch()
        {
            if (box == null)
                return;
            if (touch == null)
            {
                Transform child = transform.Find(TouchName);
                if (child == null)
                    return;
                touch = child.GetComponent<BoxCollider2D>();
                touchHurt = child.GetComponent<DamageHero>();
                // Returning with touch still null means the lookup is retried next frame.
                if (touch == null)
                    return;
            }
            Vector2 size = box.size;
            Vector2 offset = box.offset;
            Vector4? fit = touchFit;
            // The stored fit is in the frame's unlifted coordinates, so both lifts are added to
            // keep it level with the lifted hit box.
            if (Settings.SethTouch.Value && fit.HasValue)
            {
                Vector4 value = fit.Value;
                touch.size = new Vector2(value.z, value.w);
                touch.offset = new Vector2(value.x, value.y + plantLift + floorLift);
            }
            else if (Settings.SethTouch.Value)
            {
                // Example: a box of size (1, 4) at offset (0, 0) gives top 1.93 and height 2.96.
                // The trigger becomes 0.82 by 2.96 at offset (0, 0.45), spanning y -1.03 to 1.93
                // inside the box's -2 to 2.
                float top = offset.y + size.y * 0.5f - TouchTopDown;
                float tall = size.y * TouchTall;
                touch.size = new Vector2(size.x * TouchWide, tall);
                touch.offset = new Vector2(offset.x, top - tall * 0.5f);
            }
            else
            {
                // Copies the box as it stands, lifts included.
                touch.size = size;
                touch.offset = offset;
            }
            // Mirrors the hit box's enabled state, so contact damage stops while the hit box is
            // off and resumes with it; it only writes on a change.
            if (touch.enabled != box.enabled)
                touch.enabled = box.enabled;
        }

        /// <summary>
        /// Rebuilds the hit box for the current frame; force rebuilds even when name and mode are
        /// unchanged. With the mode off or the frame missing from the table, the box gets the
        /// default Body size. A frame mapped to null keeps the previous box and only re-plants it,
        /// and a mapped rect replaces the box.
        /// </summary>
        public void Apply(bool force)
        {
            if (sprite == null || box == null)
                return;
            bool usePerDrawing = Settings.HurtBox.Value == "PerDrawing";
            string name = sprite.CurrentSprite?.name;
            // Returning here leaves both lifts in place. FloorClear still redoes its own lift each
            // frame, while the plant lift is only recomputed on a rebuild.
            if (!force && name == shown && usePerDrawing == perDrawing)
                return;
            // Removed and zeroed before the box is rewritten; otherwise FloorClear would later
            // subtract a lift from an offset that no longer contains it.
            if (floorLift != 0f)
            {
                box.offset -= new Vector2(0f, floorLift);
                floorLift = 0f;
            }
            shown = name;
            perDrawing = usePerDrawing;
            if (!usePerDrawing || name == null || !HurtBoxes.ByDrawing.TryGetValue(name, out Vector4? drawing))
            {
                box.size = Body.BoxSize;
                box.offset = Body.BoxOffset;
                touchFit = null;
                Plant(true);
                return;
            }
            // Key present but null: the previous box and touchFit stay, and Plant(false) strips
            // the old plant lift before measuring again.
            if (!drawing.HasValue)
            {
                Plant(false);
                return;
            }
            Vector4 rect = drawing.Value;
            // The contact fit comes from a separate TouchBoxes table keyed by the same frame
            // names. Frames absent there leave touchFit null, so Touch derives the area from the
            // box instead.
            touchFit = TouchBoxes.ByDrawing.TryGetValue(name, out Vector4 fit) ? fit : (Vector4?)null;
            // Table vectors pack the offset in x, y and the size in z, w.
            box.size = new Vector2(rect.z, rect.w);
            box.offset = new Vector2(rect.x, rect.y);
            Plant(true);
        }

        /// <summary>
        /// Raises the box so its lowest corner, measured from the origin in world units, is no
        /// lower than PlantLowest. fresh means box.offset was just overwritten and holds no earlier
        /// lift, so nothing is subtracted. Otherwise the old plantLift is removed first.
        /// </summary>
        private void Plant(bool fresh)
        {
            if (box == null)
                return;
            if (!fresh && plantLift != 0f)
                box.offset -= new Vector2(0f, plantLift);
            plantLift = 0f;
            if (float.IsNaN(PlantLowest))
                return;
            float lowest = float.PositiveInfinity;
            for (int corner = 0; corner < 4; corner++)
            {
                // Corner bit 0 picks the x side and bit 1 the y side, giving (-0.5,-0.5),
                // (0.5,-0.5), (-0.5,0.5) and (0.5,0.5), each scaled by size and shifted by offset.
                Vector2 point = box.offset + new Vector2((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f) * box.size;
                // TransformVector applies rotation and scale but not position, so lowest is
                // relative to the origin.
                lowest = Mathf.Min(lowest, transform.TransformVector(point).y);
            }
            // World y length of one local up unit. Below 0.1, as when flipped or squashed, no lift
            // is applied, which also avoids dividing by a tiny or negative number.
            float upScale = transform.TransformVector(Vector3.up).y;
            if (lowest >= PlantLowest || upScale < 0.1f)
                return;
            // Dividing turns the world gap into local units. Example: PlantLowest -1.5, lowest -2
            // and upScale 2 give a lift of 0.25 local, which is 0.5 in world.
            plantLift = (PlantLowest - lowest) / upScale;
            box.offset += new Vector2(0f, plantLift);
        }

        /// <summary>
        /// Keeps the enabled hit box above world height 711. The lift is recomputed every frame
        /// from the current position, not only on a frame change.
        /// </summary>
        private void FloorClear()
        {
            if (box == null)
                return;
            // Last frame's lift is undone first so the measurement starts from the unlifted box.
            if (floorLift != 0f)
            {
                box.offset -= new Vector2(0f, floorLift);
                floorLift = 0f;
            }
            if (!box.enabled)
                return;
            float upScale = transform.TransformVector(Vector3.up).y;
            if (upScale < 0.1f)
                return;
            float lowest = float.PositiveInfinity;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector2 point = box.offset + new Vector2((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f) * box.size;
                // TransformPoint includes position, so unlike in Plant this is the corner's
                // absolute world height.
                lowest = Mathf.Min(lowest, transform.TransformPoint(point).y);
            }
            float floorY = 711f;
            // The 0.01 tolerance skips tiny lifts for a box already resting at the floor. Example:
            // lowest 710.5 with upScale 1 gives floorLift 0.5.
            if (lowest >= floorY - 0.01f)
                return;
            floorLift = (floorY - lowest) / upScale;
            box.offset += new Vector2(0f, floorLift);
        }
    }

    internal static class HurtBoxes
    {
        /// <summary>
        /// Hit box rects keyed by tk2d sprite name and read by Apply. A null value keeps the
        /// previous box for that frame, and a name not listed falls back to the default Body box.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, Vector4?> ByDrawing =
            new System.Collections.Generic.Dictionary<string, Vector4?>
            {
                ["antic0000"] = new Vector4(-0.031000f, -0.109000f, 0.969000f, 3.781000f),
                ["antic0001"] = new Vector4(0.016000f, -0.609000f, 2.125000f, 2.781000f),
                ["antic0002"] = new Vector4(0.016000f, -0.609000f, 2.125000f, 2.781000f),
                ["attack_dash0000"] = new Vector4(-0.273000f, -0.227000f, 1.016000f, 3.547000f),
                ["attack_dash0001"] = new Vector4(-0.273000f, 0.469000f, 1.016000f, 2.594000f),
                ["attack_dash0002"] = new Vector4(-0.273000f, 0.469000f, 1.016000f, 2.594000f),
                ["attack_dash0003"] = new Vector4(-0.273000f, 0.469000f, 1.016000f, 2.594000f),
                ["attack_dash0004"] = new Vector4(-0.656000f, 0.703000f, 0.984000f, 2.531000f),
                ["attack_dash0005"] = new Vector4(-0.836000f, -0.258000f, 3.984000f, 1.016000f),
                ["attack_dash0006"] = new Vector4(-0.836000f, -0.258000f, 3.984000f, 1.016000f),
                ["attack_dash0007"] = new Vector4(-0.836000f, -0.258000f, 3.984000f, 1.016000f),
                ["attack_dash0008"] = new Vector4(-0.836000f, -0.258000f, 3.984000f, 1.016000f),
                ["attack_dash0009"] = new Vector4(0.000000f, -1.047000f, 2.656000f, 1.906000f),
                ["attack_dash0010"] = new Vector4(0.000000f, -1.047000f, 2.656000f, 1.906000f),
                ["attack_dash0011"] = new Vector4(0.000000f, -1.047000f, 2.656000f, 1.906000f),
                ["attack_uppercut0000"] = new Vector4(-0.117000f, -0.359000f, 1.734000f, 3.281000f),
                ["attack_uppercut0001"] = new Vector4(0.227000f, -0.516000f, 1.047000f, 2.969000f),
                ["attack_uppercut0002"] = new Vector4(0.227000f, -0.516000f, 1.047000f, 2.969000f),
                ["attack_uppercut0003"] = new Vector4(0.227000f, -0.516000f, 1.047000f, 2.969000f),
                ["attack_uppercut0004"] = new Vector4(0.227000f, -0.039000f, 1.047000f, 4.297000f),
                ["attack_uppercut0005"] = new Vector4(0.227000f, -0.039000f, 1.047000f, 4.297000f),
                ["attack_uppercut0006"] = new Vector4(0.227000f, -0.039000f, 1.047000f, 4.297000f),
                ["attack_uppercut0007"] = new Vector4(0.227000f, -0.039000f, 1.047000f, 4.297000f),
                ["attack_uppercut0008"] = new Vector4(0.227000f, -0.039000f, 1.047000f, 4.297000f),
                ["ball4"] = new Vector4(0.008000f, 0.281000f, 1.203000f, 2.375000f),
                ["block0000"] = new Vector4(0.070000f, -0.109000f, 1.359000f, 3.781000f),
                ["block0001"] = new Vector4(0.070000f, -0.109000f, 1.359000f, 3.781000f),
                ["block0002"] = new Vector4(0.070000f, -0.109000f, 1.359000f, 3.781000f),
                ["block0003"] = new Vector4(0.070000f, -0.109000f, 1.359000f, 3.781000f),
                ["block0004"] = new Vector4(-0.695000f, -0.070000f, 1.266000f, 3.859000f),
                ["block0005"] = new Vector4(-0.695000f, -0.070000f, 1.266000f, 3.859000f),
                ["ddcock"] = new Vector4(-0.656000f, -0.234000f, 0.984000f, 2.531000f),
                ["ddcoil"] = new Vector4(-0.297000f, -0.211000f, 1.062000f, 2.609000f),
                ["ddfall0"] = new Vector4(0.023000f, -0.656000f, 0.969000f, 2.969000f),
                ["ddfall1"] = new Vector4(0.023000f, -0.656000f, 0.969000f, 2.969000f),
                ["ddfall2"] = new Vector4(0.023000f, -0.656000f, 0.969000f, 2.969000f),
                ["ddflat"] = new Vector4(-0.188000f, -0.312000f, 3.187000f, 0.969000f),
                ["ddlean"] = new Vector4(-0.414000f, -0.516000f, 1.891000f, 2.719000f),
                ["ddrise"] = new Vector4(-0.141000f, -0.336000f, 2.594000f, 1.859000f),
                ["ddspin1"] = new Vector4(-0.062000f, -0.586000f, 1.187000f, 2.359000f),
                ["ddspin3"] = new Vector4(-0.062000f, -0.586000f, 1.187000f, 2.359000f),
                ["ddspin5"] = new Vector4(-0.062000f, -0.586000f, 1.187000f, 2.359000f),
                ["ddspin6"] = new Vector4(-0.062000f, -0.586000f, 1.187000f, 2.359000f),
                ["ddstance"] = new Vector4(0.023000f, -0.656000f, 0.969000f, 2.969000f),
                ["evade0000"] = new Vector4(0.039000f, 0.492000f, 1.484000f, 2.859000f),
                ["evade0001"] = new Vector4(0.039000f, 0.492000f, 1.484000f, 2.859000f),
                ["evade0002"] = new Vector4(0.039000f, 0.492000f, 1.484000f, 2.859000f),
                ["fall0"] = new Vector4(0.047000f, -0.133000f, 0.969000f, 3.734000f),
                ["fall1"] = new Vector4(0.047000f, -0.133000f, 0.969000f, 3.734000f),
                ["fall2"] = new Vector4(0.047000f, -0.133000f, 0.969000f, 3.734000f),
                ["flourish_idle0000"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0001"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0002"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0003"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0004"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0005"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0006"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0007"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["flourish_idle0008"] = new Vector4(-0.031000f, 0.102000f, 0.875000f, 4.203000f),
                ["step0"] = new Vector4(0.444000f, -0.013000f, 1.600000f, 2.600000f),
                ["step1"] = new Vector4(0.444000f, -0.013000f, 1.600000f, 2.600000f),
                ["jump0000"] = new Vector4(0.062000f, 0.781000f, 0.906000f, 3.344000f),
                ["jump0001"] = new Vector4(0.062000f, 0.781000f, 0.906000f, 3.344000f),
                ["jump0002"] = new Vector4(0.062000f, 0.781000f, 0.906000f, 3.344000f),
                ["somersault0000"] = new Vector4(0.062000f, 0.516000f, 1.047000f, 3.031000f),
                ["somersault0001"] = new Vector4(0.094000f, 0.250000f, 1.438000f, 2.219000f),
                ["somersault0002"] = new Vector4(0.094000f, 0.250000f, 1.438000f, 2.219000f),
                ["somersault0003"] = new Vector4(0.094000f, 0.250000f, 1.438000f, 2.219000f),
                ["somersault0004"] = new Vector4(0.094000f, 0.250000f, 1.438000f, 2.219000f),
                ["somoutb"] = new Vector4(0.000000f, 0.117000f, 1.047000f, 2.922000f),
                ["somoutf"] = new Vector4(0.000000f, 0.117000f, 1.047000f, 2.922000f),
                ["spin1"] = new Vector4(0.008000f, 0.281000f, 1.203000f, 2.375000f),
                ["spin3"] = new Vector4(0.008000f, 0.281000f, 1.203000f, 2.375000f),
                ["spin4"] = new Vector4(0.053000f, 0.140000f, 1.125000f, 2.156000f),
                ["spin5"] = new Vector4(0.008000f, 0.281000f, 1.203000f, 2.375000f),
                ["spin6"] = new Vector4(0.071000f, 0.343000f, 1.125000f, 2.125000f),
                ["spin7"] = new Vector4(-0.040000f, 0.436000f, 1.109000f, 2.469000f),
                ["sting_shot0000"] = new Vector4(-0.047000f, -0.398000f, 0.969000f, 3.203000f),
                ["sting_shot0001"] = new Vector4(0.094000f, -0.219000f, 2.250000f, 3.562000f),
                ["sting_shot0002"] = new Vector4(0.094000f, -0.219000f, 2.250000f, 3.562000f),
                ["sting_shot0003"] = new Vector4(0.094000f, -0.219000f, 2.250000f, 3.562000f),
                ["sting_shot0004"] = new Vector4(0.094000f, -0.219000f, 2.250000f, 3.562000f),
                ["sting_shot0005"] = new Vector4(-0.641000f, -0.211000f, 1.047000f, 3.578000f),
                ["sting_shot0006"] = new Vector4(-0.641000f, -0.211000f, 1.047000f, 3.578000f),
                ["sting_shot0007"] = new Vector4(-0.641000f, -0.211000f, 1.047000f, 3.578000f),
                ["sting_shot0008"] = new Vector4(-0.641000f, -0.211000f, 1.047000f, 3.578000f),
                ["sting_shot0009"] = new Vector4(-0.641000f, -0.211000f, 1.047000f, 3.578000f),
                ["sting_shot0010"] = new Vector4(-0.172000f, -0.711000f, 0.188000f, 2.578000f),
                ["stun0000"] = new Vector4(0.055000f, -0.039000f, 0.938000f, 3.922000f),
                ["stun0001"] = new Vector4(0.055000f, -0.039000f, 0.938000f, 3.922000f),
                ["stun0003"] = new Vector4(-0.297000f, -0.703000f, 1.406000f, 2.594000f),
                ["stun0004"] = new Vector4(-0.297000f, -0.703000f, 1.406000f, 2.594000f),
                ["stun0005"] = new Vector4(-0.297000f, -0.703000f, 1.406000f, 2.594000f),
                ["stun0006"] = new Vector4(-0.297000f, -0.703000f, 1.406000f, 2.594000f),
                ["stun0007"] = new Vector4(-0.312000f, -0.422000f, 0.969000f, 3.156000f),
                ["stun0008"] = new Vector4(-0.312000f, -0.422000f, 0.969000f, 3.156000f),
                ["tele_in0000"] = (Vector4?)null,
                ["tele_in0001"] = (Vector4?)null,
                ["tele_in0002"] = (Vector4?)null,
                ["tele_in0003"] = new Vector4(-0.047000f, -0.109000f, 3.188000f, 0.969000f),
                ["tele_in0004"] = new Vector4(0.156000f, -0.328000f, 1.000000f, 3.344000f),
                ["tele_slash0000"] = (Vector4?)null,
                ["tele_slash0001"] = (Vector4?)null,
                ["tele_slash0002"] = (Vector4?)null,
                ["tele_slash0003"] = new Vector4(-0.422000f, 0.219000f, 0.906000f, 3.219000f),
                ["tele_slash0004"] = new Vector4(-0.422000f, 0.219000f, 0.906000f, 3.219000f),
                ["tele_slash0005"] = new Vector4(-0.422000f, 0.219000f, 0.906000f, 3.219000f),
                ["tele_slash0006"] = new Vector4(-0.422000f, 0.219000f, 0.906000f, 3.219000f),
                ["tele_slash0007"] = new Vector4(-0.422000f, 0.219000f, 0.906000f, 3.219000f),
                ["tele_slash0008"] = new Vector4(-0.719000f, -0.219000f, 1.531000f, 2.562000f),
                ["tele_slash0008c"] = new Vector4(-0.719000f, -0.219000f, 1.531000f, 2.562000f),
                ["tele_slash0009"] = new Vector4(-0.719000f, -0.219000f, 1.531000f, 2.562000f),
                ["tele_slash0009c"] = new Vector4(-0.719000f, -0.219000f, 1.531000f, 2.562000f),
                ["tele_slash0010"] = new Vector4(-0.711000f, 0.141000f, 1.547000f, 3.281000f),
                ["tele_slash0011"] = new Vector4(-0.711000f, 0.141000f, 1.547000f, 3.281000f),
                ["tele_slash0012"] = new Vector4(-0.422000f, -0.016000f, 1.656000f, 2.844000f),
                ["tele_slash0013"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["tele_slash0013c"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["tele_slash0014"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["tele_slash0014c"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["tele_slash0015"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["tele_slash0016"] = new Vector4(-0.562000f, 0.086000f, 3.094000f, 1.297000f),
                ["throw_old0000"] = new Vector4(-0.109000f, -0.172000f, 1.062000f, 3.656000f),
                ["throw_old0001"] = new Vector4(-0.500000f, 0.422000f, 1.688000f, 2.219000f),
                ["throw_old0002"] = new Vector4(0.266000f, 0.109000f, 2.625000f, 1.281000f),
                ["throw_old0003"] = new Vector4(-0.031000f, -0.094000f, 1.969000f, 2.438000f),
                ["throw_old0004"] = new Vector4(-0.031000f, -0.094000f, 1.969000f, 2.438000f),
            };
    }
}
