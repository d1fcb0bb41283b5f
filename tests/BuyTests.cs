/*
 * Checks bulk trading through the open trade book. Shift, ctrl and alt pick a batch size, and the
 * keys count only when the pointer or the camera is aimed at the button that fired. A full batch
 * moves gold, market supply, warehouse goods, day logs and receipts together. A batch short of
 * stock, gold or room is refused whole. Cargo tilt limits are also tested.
 */
using System.Linq;
using BetterTradeBook;
using UnityEngine;
using Xunit;
using static Helpers;

public class BuyTests
{
    [Fact]
    public void Shift_buy_takes_twenty_unit_prices_lowers_supply_and_places_twenty_goods_apart_inside_the_warehouse()
    {
        PortScene port = Opened();
        var before = port.WarehouseGoods();
        long cost = Prices(port, 1, 20, buy: true);
        Trade(port, KeyCode.LeftShift, "buyButton");

        Assert.Equal(2000 - cost, PlayerGold.currency[0]);
        // Supply falls from 30 to 10, and the player's count of good 1 goes from 12 to 32: exactly
        // the twenty units of the shift batch.
        Assert.Equal(10, port.Market.currentSupply[1]);
        var placed = port.WarehouseGoods().Except(before).ToList();
        Assert.Equal(20, placed.Count);
        Assert.Equal(32, port.Market.currentPlayerGoods[1]);
        var area = port.Area.GetComponent<BoxCollider>().bounds;
        var boxes = placed.Select(g => g.GetComponent<BoxCollider>().bounds).ToList();
        foreach (Bounds b in boxes)
        {
            // Each new box must lie within the area's x and z footprint and not reach above its
            // top; only the bottom in y is left unchecked.
            Assert.True(b.min.x >= area.min.x && b.min.z >= area.min.z && b.max.x <= area.max.x && b.max.z <= area.max.z && b.max.y <= area.max.y);
            // Strict inequalities let boxes touch face to face but not interpenetrate. The same
            // check runs against the goods already stored, and Equals skips the box itself.
            Assert.DoesNotContain(boxes.Concat(before.Select(g => g.GetComponent<BoxCollider>().bounds)), o => !o.Equals(b) &&
                o.min.x < b.max.x && b.min.x < o.max.x && o.min.y < b.max.y && b.min.y < o.max.y && o.min.z < b.max.z && b.min.z < o.max.z);
        }
        // One day-log entry and one receipt line are expected for each of the twenty units, not
        // one for the batch.
        Assert.Equal(20, DayLogs.instance.dayLogs[0].entries.Count);
        Assert.Equal(20, EconomyUIReceiptScribe.instance.lines.Count);
    }

    /// <summary>
    /// The rows fix the precedence. Shift gives 20 whatever else is held. Otherwise ctrl gives 10,
    /// even with alt. Alt alone gives 5, and no key gives 1.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, 1)]
    [InlineData(true, false, false, 5)]
    [InlineData(true, true, false, 10)]
    [InlineData(false, true, true, 20)]
    [InlineData(true, false, true, 20)]
    public void Shift_beats_ctrl_and_ctrl_beats_alt(bool alt, bool ctrl, bool shift, int quantity)
    {
        Assert.Equal(quantity, BulkTrade.KeyQuantity(alt, ctrl, shift));
    }

    [Fact]
    public void Keys_count_only_while_the_pointer_is_over_the_button_that_fired()
    {
        PortScene port = Opened();
        port.PointAt(port.Button("sellButton"));
        port.Hold(KeyCode.LeftShift);
        Assert.Equal(1, BulkTrade.Quantity(port.Button("buyButton")));
        Assert.Equal(20, BulkTrade.Quantity(port.Button("sellButton")));
        // Outside the cursor menu the pointer position stops counting. Placing the camera one unit
        // above the sell button, looking straight down, makes shift count for that button again
        // but not for buy.
        GameState.inCursorMenu = false;
        Assert.Equal(1, BulkTrade.Quantity(port.Button("sellButton")));
        Camera.main.transform.SetPositionAndRotation(port.Button("sellButton").transform.position + Vector3.up,
            Quaternion.LookRotation(Vector3.down, Vector3.forward));
        Assert.Equal(20, BulkTrade.Quantity(port.Button("sellButton")));
        Assert.Equal(1, BulkTrade.Quantity(port.Button("buyButton")));
    }

    [Theory]
    [InlineData("stock", 12, "Not enough stock for the full batch")]
    [InlineData("gold", 500, "Not enough money for the full batch")]
    public void A_batch_short_of_stock_or_money_charges_nothing_and_leaves_nothing(string setting, int value, string notice)
    {
        // Stock 12 or gold 500 is set to fall short of a twenty-unit batch. The wallet is cloned
        // so it is compared against a copy and not the same array.
        PortScene port = Opened((setting, value));
        int[] wallet = (int[])PlayerGold.currency.Clone();
        float supply = port.Market.currentSupply[1];
        Trade(port, KeyCode.LeftShift, "buyButton");
        Assert.Equal(notice, Notices.Last());
        Assert.Equal(wallet, PlayerGold.currency);
        Assert.Equal(supply, port.Market.currentSupply[1]);
        Assert.Equal(12, port.WarehouseGoods().Count);
    }

    [Fact]
    public void A_batch_without_room_is_rolled_back_and_a_single_unit_without_room_is_dropped_at_the_market()
    {
        PortScene port = Opened(("goods", 0));
        // An area of 1.2 by 0.5 by 1.2 is too small for twenty goods. Everything must be undone:
        // gold stays 2000, supply stays 30, and nothing lands in the warehouse or at the market
        // drop point.
        port.Area.GetComponent<BoxCollider>().size = new Vector3(1.2f, 0.5f, 1.2f);
        Trade(port, KeyCode.LeftShift, "buyButton");
        Assert.Equal("Not enough space for Bulk Trading. Please buy one by one", Notices.Last());
        Assert.Equal(2000, PlayerGold.currency[0]);
        Assert.Equal(30, port.Market.currentSupply[1]);
        Assert.Empty(port.WarehouseGoods());
        Assert.Empty(GoodsAt(port.Market.transform.position + Vector3.up));

        // The area is shrunk further, so even one unit has no room. A single click still buys it,
        // lowering supply to 29, and drops the good exactly one unit above the market.
        port.Area.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.5f, 0.3f);
        port.Click(port.Button("buyButton"));
        Assert.Equal(29, port.Market.currentSupply[1]);
        Assert.Equal(port.Market.transform.position + Vector3.up, GoodsAt(port.Market.transform.position + Vector3.up).Single().transform.position);
    }

    /// <summary>
    /// Returns the goods whose colliders meet a unit cube centred on the point; colliders without a
    /// Good component are filtered out.
    /// </summary>
    static Good[] GoodsAt(Vector3 point) => Physics.OverlapBox(point, Vector3.one * 0.5f, Quaternion.identity)
        .Select(c => c.GetComponent<Good>()).Where(g => g).ToArray();

    [Fact]
    public void Rough_ports_limit_tilt_by_the_cargo_tipping_angle()
    {
        // The three cases fit min(3, atan2(width, height) in degrees − 4). For (1, 2, 1), 26.57 −
        // 4 is capped at 3. For (0.2, 2, 0.2), 5.71 − 4 gives about 1.71. For (0.1, 2, 0.1), 2.86
        // − 4 is negative.
        Assert.Equal(3f, CargoPlacement.TiltLimit(new Vector3(1, 2, 1)), 3);
        Assert.Equal(Mathf.Atan2(0.2f, 2) * Mathf.Rad2Deg - 4, CargoPlacement.TiltLimit(new Vector3(0.2f, 2, 0.2f)), 3);
        Assert.True(CargoPlacement.TiltLimit(new Vector3(0.1f, 2, 0.1f)) <= 0);
    }
}
