// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    /// <summary>
    /// Lives in HarmonyLib so `using HarmonyLib;` finds it as if it were the HarmonyX member.
    /// </summary>
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes only this instance's patches (UnpatchAll() without an id would remove everyone's).
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
