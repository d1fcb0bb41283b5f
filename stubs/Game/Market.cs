// Stand-in of the game's market and wallet: IslandMarket (prices that follow supply), its warehouse area,
// Port, CurrencyMarket, PlayerGold and the currencies. Written from the plug-in's calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PortRegion { North, Central, South }
public enum Currency { Crowns, Dinars, Lions }

public static class PlayerGold
{
    public static int[] currency;
    public static string GetCurrencyName(int index) => ((Currency)index).ToString().ToLowerInvariant();
}

public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;
    /// <summary>Coins of each currency paid for one unit of market value.</summary>
    public float[] rates = { 1, 2, 0.5f };
    public float exchangeFee = 0.1f;
    void Awake() { instance = this; }
    public int GetBuyPriceInCurrency(Currency currency, int price, bool fee) =>
        Mathf.CeilToInt(price * rates[(int)currency] * (fee ? 1 + exchangeFee : 1));
    public int GetSellPriceInCurrency(Currency currency, int price, bool fee) =>
        Mathf.FloorToInt(price * rates[(int)currency] * (fee ? 1 - exchangeFee : 1));
}

public class Port : MonoBehaviour
{
    public PortRegion region;
    public int portIndex;
    public Transform island;
}

public class IslandMarket : MonoBehaviour
{
    /// <summary>Value of each good index when supply is 25; the price halves as supply grows by 75.</summary>
    public int[] goodValues;
    public float[] currentSupply;
    public int[] currentPlayerGoods;
    public int[] playerPriceReport;
    public float supplyPurchaseLimit = 1;
    public bool allowCurrencyConversion = true;
    public float debugTotalGoodsTraded;
    public IslandMarketWarehouseArea warehouseArea;

    public Port GetPort() => GetComponent<Port>();
    public int GetPortRegion() => (int)GetPort().region;
    public int GetPortIndex() => GetPort().portIndex;
    public IslandMarketWarehouseArea GetWarehouseArea() => warehouseArea;
    public bool HasGood(int good) => goodValues[good] > 0 && currentSupply[good] >= supplyPurchaseLimit;
    float Value(int good) => goodValues[good] * 50f / (Mathf.Max(currentSupply[good], 0) + 25f);
    public int GetBuyPrice(int good) => Mathf.CeilToInt(Value(good) * 1.1f);
    public int GetSellPrice(int good) => Mathf.FloorToInt(Value(good) * 0.9f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurchaseGood(int good) { Trade(good, -1); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood(int good) { Trade(good, 1); }
    void Trade(int good, int supplyChange)
    {
        currentSupply[good] += supplyChange;
        debugTotalGoodsTraded++;
        UpdateSelfPriceReportForPlayer();
        if (EconomyUI.instance) EconomyUI.instance.RefreshPage();
    }
    public void UpdateSelfPriceReportForPlayer()
    {
        playerPriceReport = Enumerable.Range(0, goodValues.Length).Select(GetBuyPrice).ToArray();
    }
}

/// <summary>Keeps goodsInArea as goods come to touch its box or leave it, and counts the player's goods.</summary>
public class IslandMarketWarehouseArea : MonoBehaviour
{
    List<Good> goodsInArea = new List<Good>();

    void Update()
    {
        var box = GetComponent<BoxCollider>();
        var touching = Physics.OverlapBox(box.transform.TransformPoint(box.center), Vector3.Scale(box.size, box.transform.lossyScale) / 2,
                box.transform.rotation, -1, QueryTriggerInteraction.Collide)
            .Select(c => c.GetComponentInParent<Good>()).Where(g => g).Distinct().ToList();
        foreach (Good gone in goodsInArea.Where(g => !touching.Contains(g)).ToList()) { goodsInArea.Remove(gone); Count(gone, -1); }
        foreach (Good come in touching.Where(g => !goodsInArea.Contains(g))) { goodsInArea.Add(come); Count(come, 1); }
    }
    void Count(Good good, int change)
    {
        var market = GetComponentInParent<IslandMarket>();
        int index = PrefabsDirectory.ItemToGoodIndex(good.GetComponent<SaveablePrefab>().prefabIndex);
        if (market && index >= 0 && good.GetComponent<ShipItem>().sold)
            market.currentPlayerGoods[index] = Math.Max(0, market.currentPlayerGoods[index] + change);
    }
    /// <summary>A good counts when nobody holds it and this area's market trades its kind.</summary>
    bool IsGoodValid(Good good)
    {
        var market = GetComponentInParent<IslandMarket>();
        int index = PrefabsDirectory.ItemToGoodIndex(good.GetComponent<SaveablePrefab>().prefabIndex);
        return good && market && !good.GetComponent<ShipItem>().held && index > 0 && index < market.goodValues.Length && market.goodValues[index] > 0;
    }
}
