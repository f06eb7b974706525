// Stand-in for the parts of HarmonyLib the plug-in names that Lib.Harmony lacks or names
// otherwise (HarmonyILManipulator comes from MonoMod's Harmony bridge): PatchAll applies each
// [HarmonyILManipulator] of a [HarmonyPatch] class through the real Lib.Harmony, as MonoMod.Cil's
// stand-in does for the IL hooks.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MonoMod.Cil;

namespace HarmonyLib
{
    public enum MethodType { Normal, Getter }

    [AttributeUsage(AttributeTargets.Class)]
    public class HarmonyPatch : Attribute
    {
        public HarmonyPatch(Type declaringType, string methodName, MethodType methodType)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Target = methodType == MethodType.Getter
                ? declaringType.GetProperty(methodName, all).GetGetMethod(true)
                : declaringType.GetMethod(methodName, all);
        }

        internal MethodBase Target { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyILManipulator : Attribute { }

    public class Harmony
    {
        public Harmony(string id) { }

        /// <summary>
        /// Applies every [HarmonyPatch] class of the calling assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PatchAll()
        {
            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
            {
                MethodBase target = type.GetCustomAttribute<HarmonyPatch>()?.Target;
                if (target == null) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Where(m => m.IsDefined(typeof(HarmonyILManipulator))))
                {
                    ILContext.Manipulator manipulator = method.CreateDelegate<ILContext.Manipulator>();
                    ILHooks.Change(target, m => m + manipulator);
                }
            }
        }
    }
}
