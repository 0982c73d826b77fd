// Stand-in for HarmonyX's CreateAndPatchAll and HarmonyPatch: hands on to Lib.Harmony, which patches for real.
extern alias LibHarmony;
using System;
using System.Reflection;
using LibHarmony::HarmonyLib;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HarmonyPatch : Attribute
    {
        public Type declaringType;
        public string methodName;
        public HarmonyPatch(Type declaringType, string methodName) { this.declaringType = declaringType; this.methodName = methodName; }
    }

    public class Harmony
    {
        // Patches the method that the class's HarmonyPatch names with its Prefix and Postfix.
        public static void CreateAndPatchAll(Type type)
        {
            var target = type.GetCustomAttribute<HarmonyPatch>();
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            HarmonyMethod Fix(string name) => type.GetMethod(name, any) is MethodInfo m ? new HarmonyMethod(m) : null;
            new LibHarmony::HarmonyLib.Harmony(type.FullName).Patch(
                target.declaringType.GetMethod(target.methodName, any), Fix("Prefix"), Fix("Postfix"));
        }
    }
}
