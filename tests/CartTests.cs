/*
 * Exercises trade-book buying and selling through a hired cart: the fees taken from the wallet,
 * where the goods end up, when the cart option can be ticked, and the checks in CartDelivery.Stage
 * and Detach. Every test reads shared game state such as PlayerGold.currency, DayLogs and the
 * global CargoCarrier.carriers list directly. CartChosen gives each cart test a port scene that
 * already has the cart option ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterTradeBook;
using UnityEngine;
using Xunit;
using static Helpers;

public class CartTests
{
    /// <summary>
    /// The order matters: the cargo storage UI must be opened on CartDude before the cart box is
    /// clicked, because the third test shows a click on an unhired cart leaves the box unticked.
    /// </summary>
    static PortScene CartChosen(params (string, int)[] settings)
    {
        PortScene port = Port(settings);
        port.Load();
        CargoStorageUI.instance.OpenUI(port.CartDude);
        port.Book.OpenUI(port.Market);
        port.Click(port.CartBox);
        return port;
    }

    [Fact]
    public void Buying_into_the_hired_cart_then_selling_from_it_charges_the_cart_fees_upfront()
    {
        PortScene port = CartChosen();
        Assert.Equal("Use warehouse cargo for purchases and sales instead", port.CartBox.description);
        long cost = Prices(port, 1, 20, buy: true);
        Trade(port, KeyCode.LeftShift, "buyButton");
        // With the default 2000 gold, 20 units cost their summed price plus a cart fee of 20 × 10
        // = 200, which is the "-200 CartHire" day-log entry checked below.
        Assert.Equal(2000 - cost - 20 * 10, PlayerGold.currency[0]);
        Assert.Equal(20, port.Cart.cargo.Count);
        Assert.All(port.Cart.cargo, i => Assert.Equal(100, i.GetCurrentInventorySlot()));
        // The warehouse still holds 12 goods, so the bought goods went only into the cart.
        Assert.Equal(12, port.WarehouseGoods().Count);
        Assert.True(GameState.loadedCargoIntoCart);
        Assert.Equal("-200 CartHire", DayLogs.instance.dayLogs[0].entries.Last());
        Assert.Equal("10\n20", Private<TextMesh>(port.Book, "textGoodAmounts").text);
        Assert.Contains(port.Book.GetComponentsInChildren<TextMesh>(), t => t.text == "at market\nin hired cart");

        int wallet = PlayerGold.currency[0];
        long value = Prices(port, 1, 10, buy: false);
        Trade(port, KeyCode.LeftControl, "sellButton");
        // The sale credits the summed value but deducts 10 × 20 + 10 × 2 = 220 in fees at once.
        Assert.Equal(wallet + value - 10 * 20 - 10 * 2, PlayerGold.currency[0]);
        Assert.Equal(10, port.Cart.cargo.Count);
        Assert.Equal(12, port.WarehouseGoods().Count);
        // Supply started at 30, fell to 10 after buying 20, and rose to 20 after selling 10 back.
        Assert.Equal(20, port.Market.currentSupply[1]);
    }

    [Fact]
    public void A_cart_paid_in_another_currency_is_debited_separately()
    {
        PortScene port = CartChosen(("cartcurrency", 1));
        long cost = Prices(port, 1, 5, buy: true);
        Trade(port, KeyCode.LeftAlt, "buyButton");
        Assert.Equal(2000 - cost, PlayerGold.currency[0]);
        // With the cart paid in currency 1, the 5 × 10 = 50 fee comes from that purse, and
        // currency 0 pays only for the goods.
        Assert.Equal(2000 - 5 * 10, PlayerGold.currency[1]);
    }

    [Fact]
    public void The_cart_box_stays_unticked_until_this_ports_cart_is_hired_near_the_observer()
    {
        PortScene port = Opened();
        port.Click(port.CartBox);
        Assert.Equal("Hire this port's cargo transport first", Notices.Last());
        Assert.False(port.Book.GetComponent<BulkTradeUI>().CartSelected);

        CargoStorageUI.instance.OpenUI(port.CartDude);
        Assert.True(CartDelivery.Hired(port.Market, out _));
        // Each lambda breaks one hire condition: the observer is moved far away, the cart dude is
        // put on another island, the cart gets another port index, the carrier list is replaced,
        // or the port is given a different island.
        var breaks = new List<Action<PortScene>>
        {
            p => Refs.observerMirror.position = new Vector3(500, 0, 0),
            p => p.CartDude.GetComponentInParent<IslandSceneryScene>().parentIslandIndex = 1,
            p => p.Cart.portIndex = 1,
            p => CargoCarrier.carriers = new[] { new GameObject("other cart").AddComponent<CargoCarrier>() },
            p => p.Market.GetPort().island = new GameObject("elsewhere").transform,
        };
        foreach (Action<PortScene> broken in breaks)
        {
            // A fresh port for each case means only one condition is broken at a time, and every
            // refusal must come with an error message.
            port = Port();
            CargoStorageUI.instance.OpenUI(port.CartDude);
            broken(port);
            Assert.False(CartDelivery.Hired(port.Market, out string error));
            Assert.NotNull(error);
        }
    }

    [Theory]
    [InlineData(2000, 300000000, "Price or wallet limit exceeded")]
    [InlineData(150, 1, "Not enough cash for cart fees of the full order")]
    public void Cart_fees_that_overflow_or_exceed_the_cash_refuse_the_batch(int gold, int weight, string error)
    {
        PortScene port = CartChosen(("gold", gold), ("weight", weight));
        Trade(port, KeyCode.LeftShift, "buyButton");
        Assert.Equal(error, Notices.Last());
        Assert.Equal(gold, PlayerGold.currency[0]);
        Assert.Empty(port.Cart.cargo);
    }

    [Fact]
    public void Stage_refuses_a_cart_changed_after_pricing_and_moves_nothing()
    {
        PortScene port = CartChosen();
        // The batch is priced first. Changing the cart's price per weight, or swapping the carrier
        // list, after that makes Stage throw, and neither attempt moves a good.
        TradeBatch batch = BulkTrade.Quote(port.Book, TradeAction.Buy, 2);
        Assert.True(batch.Valid);
        var goods = port.WarehouseGoods().Take(2).ToList();
        Vector3 at = goods[0].transform.position;
        port.Cart.pricePerWeight = 2;
        Assert.Throws<InvalidOperationException>(() => CartDelivery.Stage(batch, goods));
        CargoCarrier.carriers = new[] { new GameObject("other cart").AddComponent<CargoCarrier>() };
        Assert.Throws<InvalidOperationException>(() => CartDelivery.Stage(batch, goods));
        Assert.Empty(port.Cart.cargo);
        Assert.Equal(at, goods[0].transform.position);
    }

    [Fact]
    public void Detach_removes_the_item_from_every_carrier()
    {
        PortScene port = Port();
        var other = new GameObject("other cart").AddComponent<CargoCarrier>();
        // The same item is placed in two carriers, so Detach must clear it from every entry in
        // CargoCarrier.carriers, not just one.
        CargoCarrier.carriers = new[] { port.Cart, other };
        ShipItem item = port.WarehouseGoods()[0].GetComponent<ShipItem>();
        port.Cart.cargo.Add(item);
        other.cargo.Add(item);
        CartDelivery.Detach(item);
        Assert.Empty(port.Cart.cargo);
        Assert.Empty(other.cargo);
    }
}
