// Stand-in for the hook events that MonoMod's HookGen makes for the game (`On.*` and `IL.*`):
// only the three the plug-in adds. Adding a handler patches the game stand-in's method at run
// time through the real Lib.Harmony.
extern alias LibHarmony;
using System.Reflection;
using MonoMod.Cil;
using H = LibHarmony::HarmonyLib;

namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);

        private static hook_Start hooks;
        // Set while orig runs the original body, so that the prefix lets it through.
        private static bool runningOriginal;

        public static event hook_Start Start
        {
            add
            {
                if (hooks == null)
                {
                    ILHooks.Harmony.Patch(typeof(global::RoR2.Projectile.ProjectileController).GetMethod(nameof(Start)),
                        prefix: new H.HarmonyMethod(typeof(ProjectileController).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
                }
                hooks += value;
            }
            remove => hooks -= value;
        }

        /// <summary>
        /// Runs the hooks in place of Start, the last added outermost, each with an orig that runs
        /// the next one and, at the end, the original body.
        /// </summary>
        private static bool Prefix(global::RoR2.Projectile.ProjectileController __instance)
        {
            if (runningOriginal || hooks == null) return true;
            orig_Start orig = self =>
            {
                runningOriginal = true;
                try { self.Start(); }
                finally { runningOriginal = false; }
            };
            foreach (hook_Start hook in hooks.GetInvocationList())
            {
                orig_Start next = orig;
                orig = self => hook(next, self);
            }
            orig(__instance);
            return false;
        }
    }
}

namespace IL.RoR2
{
    public static class CharacterBody
    {
        public static event ILContext.Manipulator OnSkillCooldown
        {
            add => ILHooks.Change(typeof(global::RoR2.CharacterBody).GetMethod(nameof(OnSkillCooldown)), m => m + value);
            remove => ILHooks.Change(typeof(global::RoR2.CharacterBody).GetMethod(nameof(OnSkillCooldown)), m => m - value);
        }
    }

    public static class GlobalEventManager
    {
        public static event ILContext.Manipulator ProcessHitEnemy
        {
            add => ILHooks.Change(typeof(global::RoR2.GlobalEventManager).GetMethod(nameof(ProcessHitEnemy)), m => m + value);
            remove => ILHooks.Change(typeof(global::RoR2.GlobalEventManager).GetMethod(nameof(ProcessHitEnemy)), m => m - value);
        }
    }
}
