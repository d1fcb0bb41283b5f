// Stand-in of the rest of the game that the plug-in touches: logs and receipts, notices, sounds, reputation
// and the port dude, crouching and its input, the game state, and the ocean. Written from the plug-in's
// calls, not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum TransactionCategory { Goods, CartHire }

public class DayLog
{
    public readonly List<string> entries = new List<string>();
    public void LogTransaction(int amount, ShipItem item) { entries.Add(amount.ToString("+#;-#;0") + " " + item.name); }
    public void LogTransaction(int amount, TransactionCategory category) { entries.Add(amount.ToString("+#;-#;0") + " " + category); }
}

/// <summary>One day log for each currency.</summary>
public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;
    public DayLog[] dayLogs = { new DayLog(), new DayLog(), new DayLog() };
    void Awake() { instance = this; }
}

public class EconomyUIReceiptScribe : MonoBehaviour
{
    public static EconomyUIReceiptScribe instance;
    public readonly List<string> lines = new List<string>();
    void Awake() { instance = this; }
    public void AddTransaction(int good, int amount, int price, int currency)
    {
        lines.Add("good " + good + " x" + amount + " at " + price + " " + PlayerGold.GetCurrencyName(currency));
    }
}

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    public readonly List<string> shown = new List<string>();
    void Awake() { instance = this; }
    public void ShowNotification(string text) { shown.Add(text); }
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    public int goldSounds;
    void Awake() { instance = this; }
    public void PlayGoldSound() { goldSounds++; }
}

public static class GameState
{
    public static bool currentlyLoading, inCursorMenu, loadedCargoIntoCart;
}

public static class PlayerReputation
{
    /// <summary>Reputation points of each region; every 100 points is a level.</summary>
    public static int[] reputation = new int[3];
    public static int GetRepLevel(PortRegion region) => Mathf.Max(0, reputation[(int)region] / 100);
}

public class PortDude : MonoBehaviour
{
    public IslandMarket market;
    /// <summary>The trade book opens from reputation level 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateMissionListUI()
    {
        if (PlayerReputation.GetRepLevel(market.GetPort().region) >= 1) EconomyUI.instance.OpenUI(market);
    }
}

public enum InputName { Crouch }

public static class GameInput
{
    /// <summary>Crouching is on the left Ctrl key.</summary>
    public static bool GetKeyDown(InputName input) => input == InputName.Crouch && Input.GetKeyDown(KeyCode.LeftControl);
}

public class PlayerCrouching : MonoBehaviour
{
    public bool crouching;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (GameInput.GetKeyDown(InputName.Crouch)) crouching = !crouching;
    }
}

namespace Crest
{
    /// <summary>The sea: its transform's height is the water level.</summary>
    public class OceanRenderer : MonoBehaviour
    {
        public static OceanRenderer Instance;
        void Awake() { Instance = this; }
    }
}
