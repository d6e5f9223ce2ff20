// Stand-in for the game's GlobalEnums namespace: the enums (and the values) the plug-in names.
using System;

namespace GlobalEnums
{
    public enum HazardType { NON_HAZARD, ENEMY, SPIKES, ACID, LAVA, PIT }

    public enum CollisionSide { top, left, right, bottom, other }

    [Flags]
    public enum DamagePropertyFlags { None = 0 }

    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }

    /// <summary>The kinds of freeze-frame moments; -1 means none.</summary>
    public enum FreezeMomentTypes { None = -1, HeroDamage = 0 }

    public enum MultihitTypes { Default, Spin, Blade }

    public enum EnvironmentTypes { Dust, Grass, Bone, Spider, Metal }

    public enum AttackTypes { Nail, Generic, Spell, Heavy, Explosion, Fire, Trap, Spikes, Lightning }

    public enum SpecialTypes { None }

    public enum NailElements { None, Fire, Poison }

    public enum MapZone { NONE }

    public enum ExtraRestZones { None }
}
