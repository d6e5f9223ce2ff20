/*
 * The kit's namespaces that the plug-in's files import but take no type from yet: Bundle, Phase,
 * Fight.Movement, Entities, Config, Script, Worlds.Hornet, Boss, Game and Movement. Each is declared
 * here, empty, so those imports resolve; a type written into one later makes its entry here
 * unneeded.
 */
namespace BossKit.Bundle { }
namespace BossKit.Phase { }
namespace BossKit.Fight.Movement { }
namespace BossKit.Entities { }
namespace BossKit.Config { }
namespace BossKit.Script { }
namespace BossKit.Worlds.Hornet { }
namespace BossKit.Boss { }
namespace BossKit.Game { }
namespace BossKit.Movement { }
