/*
 * Checks what the trade book shows. It covers buy-button labels and descriptions while modifier
 * keys are held, errors for batches that cannot run, the cart row's exchange-fee note,
 * TradeBatch.Breakdown text, and how labels shrink to fit their room. The Batch helper builds a
 * TradeBatch by hand, so the Breakdown numbers can be traced without a market.
 */
using System.Linq;
using BetterTradeBook;
using UnityEngine;
using Xunit;
using static Helpers;

public class LabelTests
{
    static string Label(EconomyUIButton b) => Private<TextMesh>(b, "text").text;

    [Fact]
    public void Held_keys_over_the_buy_button_label_the_batch_and_its_cash_required_is_what_the_buy_takes()
    {
        PortScene port = Opened();
        EconomyUIButton buy = port.Button("buyButton");
        Assert.Equal("Buy 1", Label(buy));
        // Alt, Ctrl and Shift select 5, 10 and 20 units. ReleaseAll runs before each hold so keys
        // do not stack, and the sell label stays at 1.
        foreach (var (key, count) in new[] { (KeyCode.LeftAlt, 5), (KeyCode.LeftControl, 10), (KeyCode.LeftShift, 20) })
        {
            Input.ReleaseAll();
            port.Hold(key);
            Assert.Equal("Buy " + count, Label(buy));
            Assert.Equal("Sell 1", Label(port.Button("sellButton")));
        }
        // Shift is still held after the loop, so this cash line is for 20 units. Below, the third
        // word of "Cash required: N crowns" is parsed with its thousands separators removed, and
        // the click must charge exactly that.
        string cash = buy.description.Split('\n').Single(l => l.StartsWith("Cash required: "));
        Assert.Equal("Cash required: " + Prices(port, 1, 20, buy: true).ToString("N0") + " crowns", cash);
        port.Click(buy);
        Assert.Equal(2000 - int.Parse(cash.Split(' ')[2].Replace(",", "")), PlayerGold.currency[0]);
        Assert.Equal(Private<float>(port.Book.GetComponent<BulkTradeUI>(), "buyTextSize"), Private<TextMesh>(buy, "text").characterSize);
    }

    [Fact]
    public void An_impossible_batch_shows_its_error_as_the_description()
    {
        PortScene port = Opened(("gold", 100));
        port.Hold(KeyCode.LeftShift);
        Assert.Equal("Not enough money for the full batch", port.Button("buyButton").description);
    }

    [Fact]
    public void The_cart_row_replaces_the_conversion_text_with_the_exchange_fee_note()
    {
        PortScene port = Opened();
        TextMesh[] row = port.CartBox.transform.parent.GetComponentsInChildren<TextMesh>();
        // The normal conversion text is hidden. The cart row's last text is empty in crowns and
        // shows the note only after switching to dinars.
        Assert.False(Private<TextMesh>(port.Book, "textConversionInfo").gameObject.activeSelf);
        Assert.Equal("", row.Last().text);
        port.Book.SetCurrency(Currency.Dinars);
        Assert.Equal("Exchange fees included", row.Last().text);
        Assert.Equal(FontStyle.Italic, row.Last().fontStyle);
    }

    static TradeBatch Batch(TradeAction action, int cartCurrency)
    {
        // Two units at 250 give a cargo cost of 500. The cart fee is 7 per unit, with a sale cart
        // fee of 100 and a storage fee of 20.
        var batch = new TradeBatch { Action = action, Count = 2, Currency = 0, CartCurrency = cartCurrency, CartUnitFee = 7, SaleCartFee = 100, StorageFee = 20 };
        batch.Units.Add(new TradeUnit { Price = 250 });
        batch.Units.Add(new TradeUnit { Price = 250 });
        batch.Carrier = new GameObject("cart").AddComponent<CargoCarrier>();
        return batch;
    }

    [Fact]
    public void Breakdown_adds_cart_fees_to_the_cash_required_only_in_the_same_currency()
    {
        Port();
        // Buying adds 2 × 7 = 14 to cash required only when the cart uses the same currency;
        // otherwise the 14 dinars are listed beside it. Selling deducts 100 + 20 = 120, so 380 is
        // received, unless the 120 is debited in the other currency.
        Assert.Equal("Cargo cost: 500 crowns\nCart loading (10x): 14 crowns\nCash required: 514 crowns", Batch(TradeAction.Buy, 0).Breakdown());
        Assert.Equal("Cargo cost: 500 crowns\nCart loading (10x): 14 dinars\nCash required: 500 crowns + 14 dinars", Batch(TradeAction.Buy, 1).Breakdown());
        Assert.EndsWith("Cart cash required upfront: 120 crowns\nReceive: 380 crowns", Batch(TradeAction.Sell, 0).Breakdown());
        Assert.EndsWith("Receive: 500 crowns\nSeparate cart debit: 120 dinars", Batch(TradeAction.Sell, 1).Breakdown());
        TradeBatch short1 = Batch(TradeAction.Buy, 0);
        // Asking for 3 units when only 2 are priced yields "Cargo unavailable" instead of a
        // breakdown.
        short1.Count = 3;
        Assert.Equal("Cargo unavailable", short1.Breakdown());
    }

    [Fact]
    public void TextFit_shrinks_a_label_only_when_it_is_wider_than_its_room()
    {
        Port();
        var font = new Font();
        var parent = new GameObject("page").transform;
        TextMesh text = BookUI.Text(parent, font, "Buy 5", 0, 0, 0.012f, 0.05f);
        Vector3 full = text.transform.localScale;
        PortScene.Frames(1);
        Assert.Equal(full, text.transform.localScale);
        text.text = "Buy 20 of everything";
        PortScene.Frames(1);
        // This is the expected width of the 20-character text at full scale. The scale is expected
        // to shrink by room / width, so the text fits the 0.05 room exactly.
        float width = 20 * 32 * 0.1f * full.x;
        Assert.Equal(full.x * 0.05f / width, text.transform.localScale.x, 6);
        // Going back to short text restores the full scale, so shrinking does not stick.
        text.text = "Buy 1";
        PortScene.Frames(1);
        Assert.Equal(full, text.transform.localScale);
    }
}
