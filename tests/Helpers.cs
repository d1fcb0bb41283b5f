using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>A new port; the soft-dependency mod's patch from an earlier test goes with the old scene.</summary>
    public static PortScene Port(params (string, int)[] settings)
    {
        var port = new PortScene(settings.ToDictionary(s => s.Item1, s => s.Item2));
        new Harmony(Dizzy.Fixes.DizzyFixesPlugin.Guid).UnpatchAll(Dizzy.Fixes.DizzyFixesPlugin.Guid);
        return port;
    }

    public static PortScene Loaded(params (string, int)[] settings)
    {
        PortScene port = Port(settings);
        port.Load();
        return port;
    }

    public static PortScene Opened(params (string, int)[] settings)
    {
        PortScene port = Loaded(settings);
        port.Book.OpenUI(port.Market);
        PortScene.Frames(2);
        return port;
    }

    /// <summary>Runs the action and returns what the loader's log printed meanwhile.</summary>
    public static string Log(Action action)
    {
        TextWriter was = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); } finally { Console.SetOut(was); }
        return text.ToString();
    }

    /// <summary>Holds the key, then clicks the book's button ("buyButton" or "sellButton") with it.</summary>
    public static void Trade(PortScene port, UnityEngine.KeyCode key, string button)
    {
        port.Hold(key);
        port.Click(port.Button(button));
    }

    public static List<string> Notices => NotificationUi.instance.shown;

    public static T Private<T>(object o, string name) =>
        (T)AccessTools.Field(o.GetType(), name).GetValue(o);

    public static MethodBase[] Owned(string owner) => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner)).ToArray();

    /// <summary>Sum of n unit prices in the port's currency, each at the supply the units before it
    /// left: a buy lowers supply by one a unit, a sale raises it.</summary>
    public static long Prices(PortScene port, int good, int n, bool buy)
    {
        float supply = port.Market.currentSupply[good];
        long sum = 0;
        for (int i = 0; i < n; i++)
        {
            port.Market.currentSupply[good] = supply + (buy ? -i : i);
            sum += buy ? port.Market.GetBuyPrice(good) : port.Market.GetSellPrice(good);
        }
        port.Market.currentSupply[good] = supply;
        return sum;
    }
}
