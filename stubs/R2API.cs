// Stand-in for the mod library R2API: LanguageAPI and RecalculateStatsAPI, the two modules the
// plug-in calls. The real library cannot run here.
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>
        /// Makes text the game's string for token.
        /// </summary>
        public static void Add(string key, string text) => Language.strings[key] = text;
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            public float damageMultAdd;
            public float attackSpeedMultAdd;
        }

        /// <summary>
        /// Raised each time a body recalculates its stats.
        /// </summary>
        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            StatHookEventArgs args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
