using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace BetterTradeBook
{
    // —— Trade book visibility ———————————————————————————————————————
    //
    // The trade book's activation test compares the port's reputation
    // level against the constant 1. This lowers that constant to 0 and
    // fails if the test is no longer found exactly once.
    [HarmonyPatch(typeof(PortDude), "ActivateMissionListUI")]
    internal static class BookFromZeroPatch
    {
        /// <summary>
        /// Finds a GetRepLevel(PortRegion) call directly followed by loading the constant 1, and
        /// changes it to 0. Anything other than exactly one match throws. That makes PatchAll fail,
        /// so Awake removes every patch.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Lower(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo rep = AccessTools.Method(typeof(PlayerReputation), "GetRepLevel", new[] { typeof(PortRegion) });
            var code = instructions.ToList();
            int n = 0;
            for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].Calls(rep) && code[i + 1].opcode == System.Reflection.Emit.OpCodes.Ldc_I4_1)
                { code[i + 1].opcode = System.Reflection.Emit.OpCodes.Ldc_I4_0; n++; }
            if (n != 1) throw new System.InvalidOperationException(
                    "Trade book reputation test changed (" + n + " found)");
            return code;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        { return Lower(instructions); }
    }
}
