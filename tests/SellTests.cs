/*
 * Checks bulk selling from the warehouse. It covers per-unit pricing and payment, which goods
 * qualify for sale, refusing a whole sale rather than part of it, and selling back goods bought in
 * the same run. Tests start from the helpers' default port of 12 goods, 2000 gold and a supply of
 * 30.
 */
using System.Collections.Generic;
using System.Linq;
using BetterTradeBook;
using UnityEngine;
using Xunit;
using static Helpers;

public class SellTests
{
    [Fact]
    public void Ctrl_sell_sells_ten_warehouse_goods_each_at_its_supply_step_and_pays_their_sum()
    {
        PortScene port = Opened();
        var before = port.WarehouseGoods();
        // The expected payment is the sum of ten separate per-unit prices, not ten times one
        // price.
        long value = Prices(port, 1, 10, buy: false);
        Trade(port, KeyCode.LeftControl, "sellButton");

        Assert.Equal(2000 + value, PlayerGold.currency[0]);
        // Supply rises by the 10 sold, from 30 to 40, and the player keeps 2 of the 12 goods.
        Assert.Equal(40, port.Market.currentSupply[1]);
        Assert.Equal(2, port.Market.currentPlayerGoods[1]);
        var left = port.WarehouseGoods();
        Assert.Equal(2, left.Count);
        // Sold goods are destroyed, and Unity's bool conversion reports destroyed objects as
        // false.
        Assert.Equal(10, before.Count(g => !g));
        Assert.All(left, g => Assert.True(g));
        // Each unit gets its own day-log credit and its own receipt line.
        Assert.Equal(10, DayLogs.instance.dayLogs[0].entries.Count(e => e.StartsWith("+")));
        Assert.Equal(10, EconomyUIReceiptScribe.instance.lines.Count(l => l.Contains(" x-1 ")));
    }

    [Fact]
    public void Only_sold_missionless_valid_goods_of_the_selected_kind_in_warehouse_slots_count()
    {
        PortScene port = Opened(("goods", 7));
        var goods = port.WarehouseGoods();
        // Goods 0 to 4 each break one rule: not sold, on a mission, held, a different good, or
        // inside a cart. Only goods 5 and 6 should qualify.
        goods[0].GetComponent<ShipItem>().sold = false;
        goods[1].missionIndex = 4;
        goods[2].GetComponent<ShipItem>().held = true;
        goods[3].GetComponent<SaveablePrefab>().prefabIndex = PrefabsDirectory.GoodsStart + 2;
        goods[4].GetComponent<ShipItem>().InsertIntoCargoCarrier(port.Cart);
        // A good value of zero excludes every good, even the valid ones.
        port.Market.goodValues[1] = 0;
        Assert.Empty(BulkTrade.SaleGoods(port.Market, 1));
        port.Market.goodValues[1] = 40;
        // Sorting by original index makes the check ignore the order SaleGoods returns.
        Assert.Equal(goods.Skip(5), BulkTrade.SaleGoods(port.Market, 1).OrderBy(goods.IndexOf));
    }

    [Theory]
    [InlineData(3, 2000, "Not enough warehouse cargo for the full batch")]
    [InlineData(12, int.MaxValue - 100, "Wallet limit exceeded")]
    public void A_sale_that_cannot_run_whole_changes_nothing(int goods, int gold, string notice)
    {
        PortScene port = Opened(("goods", goods), ("gold", gold));
        Trade(port, KeyCode.LeftControl, "sellButton");
        Assert.Equal(notice, Notices.Last());
        Assert.Equal(gold, PlayerGold.currency[0]);
        Assert.Equal(30, port.Market.currentSupply[1]);
        Assert.Equal(goods, port.WarehouseGoods().Count);
        Assert.Empty(DayLogs.instance.dayLogs[0].entries);
    }

    [Fact]
    public void Goods_bought_in_a_run_can_be_sold_in_the_same_run()
    {
        PortScene port = Opened(("goods", 0));
        // Starting with no goods, 20 are bought with Shift and then all 20 sold, which returns
        // supply to 30.
        Trade(port, KeyCode.LeftShift, "buyButton");
        Trade(port, KeyCode.LeftShift, "sellButton");
        Assert.Empty(port.WarehouseGoods());
        Assert.Equal(30, port.Market.currentSupply[1]);
        Assert.Equal(0, port.Market.currentPlayerGoods[1]);
    }
}
