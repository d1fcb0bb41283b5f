/*
 * Checks that when the Dizzy Fixes plugin is loaded, its prefix on EconomyUI.SellGood is removed
 * while Better Trade Book runs and comes back exactly once afterwards. DizzyPrefixes reads
 * Harmony's patch info for SellGood and keeps only the prefixes owned by the Dizzy guid; missing
 * patch info counts as no prefixes.
 */
using System.Linq;
using BetterTradeBook;
using Dizzy.Fixes;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Helpers;

public class CompatibilityTests
{
    static Patch[] DizzyPrefixes() => (Harmony.GetPatchInfo(AccessTools.Method(typeof(EconomyUI), "SellGood"))?.Prefixes
        ?? Enumerable.Empty<Patch>()).Where(p => p.owner == DizzyFixesPlugin.Guid).ToArray();

    [Fact]
    public void The_mod_sale_prefix_is_suspended_while_the_plugin_runs_and_put_back_once_after()
    {
        PortScene port = Port();
        string log = Log(() => port.Load(dizzy: true));
        Assert.Contains("Dizzy compatibility: Better Trade Book handles trade-book sales", log);
        Assert.Empty(DizzyPrefixes());

        int runs = EconomyUiSellGoodPatch.Runs;
        port.Book.OpenUI(port.Market);
        port.Click(port.Button("sellButton"));
        // An unchanged Runs counter shows the Dizzy prefix did not run. Supply rising from 30 to
        // 31 shows the sale still happened.
        Assert.Equal(runs, EconomyUiSellGoodPatch.Runs);
        Assert.Equal(31, port.Market.currentSupply[1]);

        Object.Destroy(port.Plugin.gameObject);
        // Unity's Object.Destroy takes effect at the end of the frame, so a frame is advanced
        // before the prefix is expected back.
        PortScene.Frames(1);
        Assert.Single(DizzyPrefixes());
        port.Book.SellGood();
        Assert.Equal(runs + 1, EconomyUiSellGoodPatch.Runs);
    }

    [Fact]
    public void Repeated_install_and_restore_calls_keep_exactly_one_prefix()
    {
        PortScene port = Port();
        port.Load(dizzy: true);
        var harmony = new Harmony(Plugin.Guid);
        TradeSaleCompatibility.Install(harmony);
        Assert.Empty(DizzyPrefixes());
        // Restore and Install are each called twice to show that both can be repeated: there is
        // never more than one Dizzy prefix.
        TradeSaleCompatibility.Restore();
        TradeSaleCompatibility.Restore();
        Assert.Single(DizzyPrefixes());
        TradeSaleCompatibility.Install(harmony);
        TradeSaleCompatibility.Install(harmony);
        Assert.Empty(DizzyPrefixes());
        TradeSaleCompatibility.Restore();
        Assert.Single(DizzyPrefixes());
    }
}
