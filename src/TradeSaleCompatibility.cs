/*
 * Removes one specific prefix another plugin installs on EconomyUI.SellGood, since the bulk sale
 * prefix takes over that method, and can put it back with its original priority and ordering.
 * Install records the removed patch; Restore re-adds it only if it is not already present, then
 * clears the record.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace BetterTradeBook
{
    internal static class TradeSaleCompatibility
    {
        internal const string DizzyGuid = "com.dizzy.sailwind.fixes";
        private static readonly MethodInfo Sale =
            AccessTools.Method(typeof(EconomyUI), "SellGood");
        private static Patch suspended;

        internal static void Install(Harmony harmony)
        {
            // Only one suspension is recorded; a second Install while one is held does nothing.
            if (suspended != null) return;
            Patches patches = Harmony.GetPatchInfo(Sale);
            var patch = patches == null ? null : patches.Prefixes.FirstOrDefault(p =>
                p.owner == DizzyGuid && p.PatchMethod.DeclaringType?.FullName ==
                    "Dizzy.Fixes.EconomyUiSellGoodPatch" && p.PatchMethod.Name == "Prefix");
            // Without the other plugin or that exact prefix nothing is changed or recorded.
            if (patch == null) return;
            suspended = patch;
            harmony.Unpatch(Sale, patch.PatchMethod);
            Plugin.Log.LogInfo("Dizzy compatibility: Better Trade Book handles trade-book sales; only Dizzy's overlapping sale prefix is suspended.");
        }

        internal static void Restore()
        {
            Patch patch = suspended;
            if (patch == null) return;
            Patches patches = Harmony.GetPatchInfo(Sale);
            // Re-patching is skipped if the same prefix is already present, so restoring twice
            // cannot add it twice.
            if (patches == null || !patches.Prefixes.Any(p =>
                    p.owner == patch.owner && p.PatchMethod == patch.PatchMethod))
            {
                // Re-added under the owner's own Harmony id so the prefix belongs to that plugin
                // again.
                new Harmony(patch.owner).Patch(Sale,
                    prefix: new HarmonyMethod(patch.PatchMethod)
                    {
                        priority = patch.priority,
                        before = patch.before,
                        after = patch.after
                    });
            }
            suspended = null;
        }
    }
}
