/*
 * Checks the plugin's trade book in a port scene. Talking to the port dude opens the book only
 * after the plugin is loaded. Ctrl does not crouch while the book is open. The reputation
 * transpiler throws unless its pattern occurs exactly once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BetterTradeBook;
using HarmonyLib;
using Xunit;
using static Helpers;

public class BookTests
{
    [Fact]
    public void Talking_to_the_port_dude_opens_the_book_at_reputation_level_zero_only_with_the_plugin()
    {
        PortScene port = Port();
        port.PortDude.ActivateMissionListUI();
        Assert.False(port.Book.uiActive);
        port.Load();
        port.PortDude.ActivateMissionListUI();
        Assert.True(port.Book.uiActive);
    }

    [Fact]
    public void Ctrl_does_not_crouch_while_the_book_is_open()
    {
        PortScene port = Opened();
        port.Crouch();
        Assert.False(port.Player.crouching);
        port.Book.CloseUI();
        port.Crouch();
        Assert.True(port.Player.crouching);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void The_reputation_transpiler_refuses_a_test_found_other_than_once(int tests)
    {
        var rep = AccessTools.Method(typeof(PlayerReputation), "GetRepLevel");
        var code = new List<CodeInstruction>();
        // Each pattern is a call to GetRepLevel followed by loading the constant 1, so with tests
        // = 2 the list is four instructions plus ret, and the message must say "(2 found)"; ToList
        // makes the whole result be enumerated, so even a lazily yielding transpiler throws inside
        // Assert.Throws.
        for (int i = 0; i < tests; i++) code.AddRange(new[] { new CodeInstruction(OpCodes.Call, rep), new CodeInstruction(OpCodes.Ldc_I4_1) });
        code.Add(new CodeInstruction(OpCodes.Ret));
        var e = Assert.Throws<System.InvalidOperationException>(() => BookFromZeroPatch.Lower(code).ToList());
        Assert.Contains("(" + tests + " found)", e.Message);
    }
}
