// Starts the plug-in as its loader does inside a port built from the stand-ins, then plays the player's
// actions named on the command line, printing after each what the player would see.
//   dotnet run --project example -- [name=value ...] [dizzy] open shift buy ...
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

var settings = new Dictionary<string, int>();
var actions = new List<string>();
foreach (string arg in args)
{
    // A name=value pair with an integer value becomes a setting. Anything else, "gold=x" included,
    // is treated as an action and later stops the run as unknown.
    string[] pair = arg.Split('=');
    if (pair.Length == 2 && int.TryParse(pair[1], out int value)) settings[pair[0]] = value;
    else actions.Add(arg);
}
var port = new PortScene(settings);
// List.Remove takes out only the first "dizzy" and reports whether it was there. A second "dizzy"
// stays in the list as an unknown action.
port.Load(actions.Remove("dizzy"));
// Counts of notices and log entries already printed, so Show prints only what each action added.
int notices = 0;
var logged = new int[PlayerGold.currency.Length];
// Goods already in the warehouse at the start never count as placed.
var seen = new HashSet<Good>(port.WarehouseGoods());
Show("start");

foreach (string action in actions)
{
    // Each action is followed by a frame or two, so the scripts' Update and LateUpdate see it
    // before Show prints.
    switch (action)
    {
        case "open": port.Book.OpenUI(port.Market); PortScene.Frames(2); break;
        case "close": port.Book.CloseUI(); PortScene.Frames(2); break;
        case "talk": port.PortDude.ActivateMissionListUI(); PortScene.Frames(2); break;
        case "alt": port.Hold(KeyCode.LeftAlt); break;
        case "ctrl": port.Hold(KeyCode.LeftControl); break;
        case "shift": port.Hold(KeyCode.LeftShift); break;
        case "buy": port.Click(port.Button("buyButton")); break;
        case "sell": port.Click(port.Button("sellButton")); break;
        // Without a cart row the click is skipped, but the state is still shown.
        case "cart": if (port.CartBox) port.Click(port.CartBox); break;
        case "hire": CargoStorageUI.instance.OpenUI(port.CartDude); PortScene.Frames(1); break;
        case "crouch": port.Crouch(); break;
        case "unload":
            // The destroy takes effect at the end of the next Step. After that, port.Plugin tests
            // false and Show lists the Harmony prefixes still on SellGood.
            UnityEngine.Object.Destroy(port.Plugin.gameObject);
            PortScene.Frames(1);
            break;
        case "dinars": port.Book.SetCurrency(Currency.Dinars); PortScene.Frames(1); break;
        // Stops with exit code 1; the actions before it have already run and printed.
        default: Console.WriteLine("unknown action: " + action); return 1;
    }
    Show(action);
}
return 0;

void Show(string action)
{
    Console.WriteLine("> " + action);
    // Skip passes over the notices printed after earlier actions.
    foreach (string n in NotificationUi.instance.shown.Skip(notices)) Console.WriteLine("  notice: " + n);
    notices = NotificationUi.instance.shown.Count;
    for (int c = 0; c < logged.Length; c++)
    {
        foreach (string e in DayLogs.instance.dayLogs[c].entries.Skip(logged[c])) Console.WriteLine("  log (" + PlayerGold.GetCurrencyName(c) + "): " + e);
        logged[c] = DayLogs.instance.dayLogs[c].entries.Count;
    }
    // N0 groups thousands by the current culture: 2000 prints as 2,000 under English.
    Console.WriteLine("  wallet: " + string.Join(", ", PlayerGold.currency.Select((v, c) => v.ToString("N0") + " " + PlayerGold.GetCurrencyName(c))));
    int good = port.Book.currentSelectedGood;
    Console.WriteLine($"  market: supply of {PortScene.GoodNames[good]} {port.Market.currentSupply[good]}, player goods {port.Market.currentPlayerGoods[good]}");
    Console.WriteLine("  book: " + (port.Book.uiActive ? "open" : "closed") + ", player " + (port.Player.crouching ? "crouching" : "standing"));
    if (port.Book.uiActive)
    {
        foreach (string field in new[] { "buyButton", "sellButton" })
        {
            EconomyUIButton b = port.Button(field);
            // The first TextMesh under a button is the label EconomyUI.Button created for it.
            Console.WriteLine($"  [{b.GetComponentsInChildren<TextMesh>()[0].text}] " + b.description.Replace("\n", "; "));
        }
        if (port.CartBox)
            Console.WriteLine("  cart row: " + string.Join(" | ", port.CartBox.transform.parent.GetComponentsInChildren<TextMesh>().Select(t => t.text)) + " — " + port.CartBox.description);
    }
    if (!port.Plugin)
    {
        // GetPatchInfo gives null for a method Harmony never patched, hence the null checks. Each
        // owner is a Harmony ID.
        var prefixes = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(EconomyUI), "SellGood"))?.Prefixes;
        Console.WriteLine("  plug-in unloaded; prefixes on SellGood: " + string.Join(", ", prefixes?.Select(p => p.owner) ?? new string[0]));
    }
    List<Good> here = port.WarehouseGoods();
    // Each good is reported once, because the union below adds every good now present to seen.
    var placed = here.Where(g => !seen.Contains(g)).ToList();
    // Count(i => i) counts the true entries of cargo.
    Console.WriteLine($"  warehouse: {here.Count} goods; cart: {port.Cart.cargo.Count(i => i)} goods");
    if (placed.Count > 0)
        Console.WriteLine($"  placed {placed.Count}: " + string.Join(" ", placed.Select(g => g.transform.position.ToString())));
    seen.UnionWith(here);
}
