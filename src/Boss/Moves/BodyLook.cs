/*
 * Returns the material it is given unchanged, so the caller gets the same object back.
 */
using BossKit;
using BossKit.Core;
using static Vespa.Boss.Moves.Machinery;

namespace Vespa.Boss.Moves
{
    /// <summary>
    /// Her art's material, used as it is.
    /// </summary>
    internal static class BodyLook
    {
        public static UnityEngine.Material Page(UnityEngine.Material m)
        {
            return m;
        }
    }
}
