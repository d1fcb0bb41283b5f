/*
 * Checks plugin start-up and shutdown. A normal load patches exactly six methods and adds
 * BulkTradeUI to the book; destroying the plugin removes every patch. If another mod's transpiler
 * changes a method the plugin inspects, loading must leave no patch, log why, put the Dizzy prefix
 * back and disable the plugin.
 */
using System.Linq;
using BetterTradeBook;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Helpers;

public class LoadingTests
{
    [Fact]
    public void Loading_patches_every_target_and_destroying_the_plugin_removes_them()
    {
        PortScene port = Port();
        string log = Log(() => port.Load());
        // Patched method names are sorted so the comparison does not depend on the order Harmony
        // reports them.
        Assert.Contains("Better Trade Book 1.0.0 loaded.", log);
        Assert.Equal(new[] { "ActivateMissionListUI", "BuyGood", "OpenUI", "RefreshPage", "SellGood", "Update" },
            Owned(Plugin.Guid).Select(m => m.Name).OrderBy(n => n));
        Assert.True(port.Book.GetComponent<BulkTradeUI>());

        Object.Destroy(port.Plugin.gameObject);
        PortScene.Frames(1);
        Assert.Empty(Owned(Plugin.Guid));
    }

    /// <summary>
    /// Swaps every ldc.i4.1 for ldc.i4.2, so the code the plugin looks for in ActivateMissionListUI
    /// is no longer there; the log below reports 0 matches.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> RaiseLevel(System.Collections.Generic.IEnumerable<CodeInstruction> code) =>
        code.Select(c => c.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_1 ? new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_2) : c);

    [Fact]
    public void A_patch_that_cannot_apply_keeps_no_patch_logs_the_error_restores_the_mod_prefix_and_disables_the_plugin()
    {
        PortScene port = Port();
        var other = new Harmony("another.mod");
        other.Patch(AccessTools.Method(typeof(PortDude), "ActivateMissionListUI"),
            transpiler: new HarmonyMethod(typeof(LoadingTests), nameof(RaiseLevel)) { priority = Priority.First });
        // The finally block removes the other mod's transpiler even when an assertion fails, so
        // later tests see the unmodified method.
        try
        {
            string log = Log(() => port.Load(dizzy: true));
            Assert.Contains("Better Trade Book could not initialize; no patch kept.", log);
            Assert.Contains("Trade book reputation test changed (0 found)", log);
            Assert.Empty(Owned(Plugin.Guid));
            Assert.False(port.Plugin.enabled);
            Assert.False(port.Book.GetComponent<BulkTradeUI>());
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(EconomyUI), "SellGood")).Prefixes,
                p => p.owner == Dizzy.Fixes.DizzyFixesPlugin.Guid);
        }
        finally { other.UnpatchAll("another.mod"); }
    }
}
