/*
 * Builds text animation scripts for a boss move from config values. Bind registers the settings,
 * and the FromCatch and Spring getters read them each time they run. Before Bind is called the
 * entries are null, so every read falls back to the same defaults that Bind registers. Each step
 * in a script is a frame name, modifiers joined by '+', then ':' and a frame count, separated by
 * spaces.
 */
using System.Text;

namespace Vespa.Boss.Moves
{
    /// <summary>Quick-off throw + the spring move it yields; config section “5. Quick Off”.</summary>
    internal static class QuickOff
    {
        private const string Section = "5. Quick Off";

        /// <summary>
        /// These stay null until Bind runs, so each reader uses '?.Value ??' with a default that
        /// matches the one bound.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> back, up, gravity;
        private static BepInEx.Configuration.ConfigEntry<int> letGo, launch, ball, turns, uncurl, land;
        private static BepInEx.Configuration.ConfigEntry<string> after;

        /// <summary>
        /// Each entry carries an acceptable range or list, which limits what values the settings
        /// can hold.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            back   = c.Bind(Section, "Back",   10f, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f)));
            up     = c.Bind(Section, "Up",     15f, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 40f)));
            gravity= c.Bind(Section, "Gravity", 1f, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2f)));
            letGo  = c.Bind(Section, "LetGoFrames", 4, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(1, 30)));
            launch = c.Bind(Section, "LaunchFrames", 3, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(1, 30)));
            ball   = c.Bind(Section, "BallFrames", 4, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
            turns  = c.Bind(Section, "Turns", 1, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(0, 4)));
            // Spring checks only for "Tumble", so any other value produces the Fall ending.
            after  = c.Bind(Section, "After", "Fall", new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueList<string>("Fall", "Tumble")));
            uncurl = c.Bind(Section, "UncurlFrames", 3, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(0, 12)));
            land   = c.Bind(Section, "LandFrames", 3, new BepInEx.Configuration.ConfigDescription("", new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
        }

        /// <summary>The let-go’s commit, followed by the spring.</summary>
        public static string FromCatch => $"attack_uppercut0008!keep+mask2+face+grav=0+push=0,0,0:{letGo?.Value ?? 4} " + Spring;

        /// <summary>The spring move: launch, spins, then fall or tumble, then landing.</summary>
        public static string Spring
        {
            get
            {
                // b is the length of every spin frame and l the length of every landing frame.
                int b = ball?.Value ?? 4, l = land?.Value ?? 3;
                var s = new StringBuilder();
                // The Back value gets a minus sign in front of it. With the defaults this gives
                // "push=-10,15,1+grav=1,1" and a launch of 3 frames.
                s.Append($"evade0002!keep+rot=0+push=-{N(back?.Value ?? 10f)},{N(up?.Value ?? 15f)},1+grav=1,{N(gravity?.Value ?? 1f)}+sfx=mantis_lord_misc_jump_2,1,0.6:{launch?.Value ?? 3} ");
                // One turn is four frames of b each, so the default b of 4 gives 16 frames per
                // turn.
                string turn = $"spin1!keep+land=keep:{b} spin3!keep+land=keep:{b} spin5!keep+land=keep:{b} ball4!keep+land=keep:{b} ";
                // If Turns is 0, no spin is added before the ending.
                for (int i = 0; i < (turns?.Value ?? 1); i++) s.Append(turn);
                if ((after?.Value ?? "Fall") == "Tumble") { s.Append($"[ {turn}]x12 "); }
                else
                {
                    int u = uncurl?.Value ?? 3;
                    // An UncurlFrames value of 0 leaves out the uncurl frame.
                    if (u > 0) s.Append($"somoutb!keep+land=keep:{u} ");
                    s.Append("[ fall0!keep+land=keep:3 fall1!keep+land=keep:3 fall2!keep+land=keep:3 ]x16 ");
                }
                s.Append($"antic0002!keep+push=0,0,0+sfx=Vespa_land,1.2,0.3:{l} antic0001:{l} antic0000+idlenow:{l} end ");
                return s.ToString();
            }
        }

        /// <summary>
        /// Uses the invariant culture so the decimal point is always '.'. For example, 10f gives
        /// "10" and 0.33333f gives "0.333".
        /// </summary>
        internal static string N(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
