// Stand-in of the soft-dependency mod that puts a prefix on EconomyUI.SellGood under its own Harmony id.
// What its prefix really fixes is not known here: this one counts and logs its runs, so a test can tell
// whether it ran.
using BepInEx;
using HarmonyLib;

namespace Dizzy.Fixes
{
    [BepInPlugin(Guid, "Dizzy fixes", "1.0.0")]
    public sealed class DizzyFixesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.dizzy.sailwind.fixes";
        internal static BepInEx.Logging.ManualLogSource Log;
        void Awake()
        {
            Log = Logger;
            new Harmony(Guid).Patch(AccessTools.Method(typeof(EconomyUI), "SellGood"),
                prefix: new HarmonyMethod(typeof(EconomyUiSellGoodPatch), nameof(EconomyUiSellGoodPatch.Prefix)));
        }
    }

    public static class EconomyUiSellGoodPatch
    {
        public static int Runs;
        public static void Prefix() { Runs++; DizzyFixesPlugin.Log?.LogInfo("sale prefix ran"); }
    }
}
