// Stand-in for the one Harmony member that src/ calls and Lib.Harmony 2.4.3 lacks:
// Harmony.CreateAndPatchAll(Assembly), handed on to the real Harmony's PatchAll.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly)
            {
                var harmony = new Harmony(assembly.GetName().Name);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
