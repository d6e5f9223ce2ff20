/*
 * Sorts one of her hits on Hornet into an outcome. The checks run in order: no hero or invincible,
 * an active parry, a parry held open, the parry window, i-frames, then a bell bind hit, which is
 * dealt here. An ordinary wound is left to the caller.
 */
using BossKit;
using static Vespa.Boss.Moves.Machinery;

namespace Vespa.Boss
{
    /// <summary>
    /// How her hit on Hornet lands: through the game's own parry and damage checks.
    /// </summary>
    internal static class Wounder
    {
        /// <summary>
        /// Decides how her hit on Hornet lands; a bell bind hit is dealt here.
        /// </summary>
        public static Gate Try(Kit k)
        {
            var hero = HeroController.instance;
            var pd = PlayerData.instance;
            // Cancel also covers missing hero or player data, so nothing lands before they exist.
            if (hero == null || pd == null || pd.isInvincible) return Gate.Cancel;
            if (hero.cState.parrying)
            {
                // A parry: Hornet turns toward her and the game's own parry plays.
                if (k.Self.transform.position.x > hero.transform.position.x) hero.FaceRight();
                else hero.FaceLeft();
                foreach (var f in hero.GetComponents<PlayMakerFSM>()) f.SendEvent("PARRIED");
                // Switching parrying to parryAttack makes the later hits of the same parry return
                // Parried.
                hero.cState.parrying = false;
                hero.cState.parryAttack = true;
                return Gate.CrossStitch;
            }
            if (hero.cState.parryAttack) return Gate.Parried;     // later hits of a parry the game holds open
            if (hero.IsParrying()) return Gate.ParryWindow;
            if (!hero.CanTakeDamage()) return Gate.Cancel;       // waiting out i-frames
            if (hero.WillDoBellBindHit())
            {
                // Hornet at or right of her is struck on her left side, otherwise her right, for 1
                // damage.
                var side = hero.transform.position.x >= k.Self.transform.position.x ? GlobalEnums.CollisionSide.left : GlobalEnums.CollisionSide.right;
                hero.TakeDamage(k.Self, side, 1, GlobalEnums.HazardType.ENEMY, GlobalEnums.DamagePropertyFlags.None);
                return Gate.BellBind;
            }
            return Gate.Wound;
        }

        internal enum Gate { None, Cancel, CrossStitch, Parried, ParryWindow, BellBind, Wound }
    }
}
