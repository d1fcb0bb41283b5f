/*
 * Plans and performs multi-unit buys and sales in the trade book. Quote builds a TradeBatch by
 * pricing each unit against a long copy of the wallet and a temporarily shifted market supply, so
 * every unit gets its own price and the whole batch is rejected if any unit cannot be afforded or
 * stocked. Execute quotes again, creates and places bought cargo before touching money, applies
 * wallet and market changes unit by unit while Executing suppresses page refreshes, then writes
 * day logs and receipts. The Harmony prefixes route the game's single-item buy and sell handlers
 * into Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterTradeBook
{
    /// <summary>
    /// One planned unit: its price in the batch currency and, for sales, the exact cargo object to
    /// remove; Cargo stays null for purchases.
    /// </summary>
    internal sealed class TradeUnit
    {
        internal Good Cargo;
        internal int Price;
    }

    /// <summary>
    /// Result of Quote, read by Execute and Breakdown; a set Error means the batch is rejected,
    /// otherwise Units holds one entry per requested unit.
    /// </summary>
    internal sealed class TradeBatch
    {
        internal TradeAction Action;
        internal IslandMarket Market;
        /// <summary>
        /// Good is the market good index, Currency the index into PlayerGold.currency used for
        /// cargo prices, Count the requested number of units.
        /// </summary>
        internal int Good, Currency, Count;
        internal readonly List<TradeUnit> Units = new List<TradeUnit>();
        internal string Error;
        /// <summary>
        /// Set only when a cart was selected and CartDelivery.Hired returned one; CartCurrency is
        /// that carrier's currency and can differ from Currency.
        /// </summary>
        internal CargoCarrier Carrier;
        internal int CartCurrency;
        // Purchase fee is per item. Sale fee is computed from the actual
        // cargo being removed and is cash the player must already possess.
        internal int CartUnitFee;
        /// <summary>
        /// Filled only when quoting a sale, summed over the chosen cargo items; both stay zero for
        /// purchases.
        /// </summary>
        internal long SaleCartFee, StorageFee;
        /// <summary>
        /// For a purchase the per-item fee is multiplied out, e.g. fee 3 with Count 10 gives 30;
        /// for a sale the precomputed sum is used.
        /// </summary>
        internal long CartFee
        {
            get { return Action == TradeAction.Sell ? SaleCartFee : (long)CartUnitFee * Count; }
        }
        /// <summary>
        /// The single amount Quote deducts from the copied cart-currency wallet and Execute debits
        /// in one step.
        /// </summary>
        internal long CartCharge { get { return CartFee + StorageFee; } }
        /// <summary>
        /// The count check also rejects a batch that stopped before filling every unit without
        /// setting a message.
        /// </summary>
        internal bool Valid { get { return Error == null && Units.Count == Count; } }

        /// <summary>
        /// Summed as long so twenty int prices cannot wrap.
        /// </summary>
        internal long Total { get { return Units.Sum(u => (long)u.Price); } }
        /// <summary>
        /// Cart charges reduce the payout only when paid in the same currency: Total 500 with
        /// CartCharge 60 gives 440, while in another currency it stays 500 and the charge is shown
        /// as a separate debit.
        /// </summary>
        internal long NetPayout
        {
            get
            {
                return Total - ((Carrier && CartCurrency == Currency) ? CartCharge : 0L);
            }
        }
        /// <summary>
        /// Builds the multi-line summary text for a batch; an invalid batch yields only its error.
        /// </summary>
        internal string Breakdown()
        {
            if (!Valid) return Error ?? "Cargo unavailable";
            string mainCurrency = PlayerGold.GetCurrencyName(Currency);
            if (Action == TradeAction.Sell)
            {
                string text = "Sale value: " + Total.ToString("N0") + " " + mainCurrency;
                if (Carrier)
                {
                    string cartCurrency = PlayerGold.GetCurrencyName(CartCurrency);
                    text += "\nCart selling (20x): " + CartFee.ToString("N0") + " " + cartCurrency;
                    text += "\nStorage: " + StorageFee.ToString("N0") + " " + cartCurrency;
                    text += "\nCart cash required upfront: " + CartCharge.ToString("N0") + " " + cartCurrency;
                }
                text += "\nReceive: " + NetPayout.ToString("N0") + " " + mainCurrency;
                if (Carrier && CartCurrency != Currency)
                    text += "\nSeparate cart debit: " + CartCharge.ToString("N0") + " " +
                        PlayerGold.GetCurrencyName(CartCurrency);
                return text;
            }
            else
            {
                string text = "Cargo cost: " + Total.ToString("N0") + " " + mainCurrency;
                if (Carrier)
                    text += "\nCart loading (10x): " + CartFee.ToString("N0") + " " +
                        PlayerGold.GetCurrencyName(CartCurrency);
                // Cash required in the main currency includes the cart fee only when both
                // currencies match; otherwise the fee is appended in the cart's currency.
                text += "\nCash required: " + (Total + ((Carrier && CartCurrency == Currency) ? CartFee : 0L)).ToString("N0") + " " + mainCurrency;
                if (Carrier && CartCurrency != Currency)
                    text += " + " + CartFee.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
                return text;
            }
        }
    }

    internal static class BulkTrade
    {
        internal const int MaxBatch = 20;
        /// <summary>
        /// True only while Execute applies money and stock, so BatchedPagePatch drops the
        /// RefreshPage calls triggered by each per-unit market call until the batch ends.
        /// </summary>
        internal static bool Executing;

        /// <summary>
        /// Shift takes precedence over Ctrl and Ctrl over Alt: Ctrl+Alt gives 10, Shift+Ctrl gives
        /// 20, no modifier gives 1.
        /// </summary>
        internal static int KeyQuantity(bool alt, bool ctrl, bool shift)
        {
            if (shift) return MaxBatch;
            if (ctrl) return 10;
            return alt ? 5 : 1;
        }

        internal static int HeldQuantity()
        {
            return KeyQuantity(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt),
                Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        }

        /// <summary>
        /// Modifier keys only count while the pointer is over the clicked button; otherwise a
        /// single unit is traded.
        /// </summary>
        internal static int Quantity(GoPointerButton button)
        {
            return ButtonHover.IsOver(button) ? HeldQuantity() : 1;
        }

        /// <summary>
        /// Lists sellable goods of one good index: from a cart, its cargo items in slot portIndex +
        /// 100; otherwise warehouse goods in slots below 100. Each must be marked sold, have
        /// mission index -1, match goodIndex and pass the area's private IsGoodValid; Distinct
        /// drops duplicate references. Without a warehouse area the result is empty.
        /// </summary>
        internal static IEnumerable<Good> SaleGoods(IslandMarket market, int goodIndex,
            CargoCarrier carrier = null)
        {
            IslandMarketWarehouseArea area = market.GetWarehouseArea();
            if (!area) return Enumerable.Empty<Good>();
            IEnumerable<Good> warehouse;
            if (carrier)
            {
                warehouse = carrier.cargo.Where(item => item && item.GetCurrentInventorySlot() == carrier.portIndex + 100)
                    .Select(item => item.GetComponent<Good>());
            }
            else
            {
                var goods = Fields.Get<List<Good>>(area, "goodsInArea");
                warehouse = goods.Where(g => g && g.GetComponent<ShipItem>().GetCurrentInventorySlot() < 100);
            }
            return warehouse.Where(g => g && g.GetComponent<ShipItem>().sold && g.GetMissionIndex() == -1 &&
                    PrefabsDirectory.ItemToGoodIndex(g.GetComponent<SaveablePrefab>().prefabIndex) == goodIndex &&
                    (bool)Fields.Call(area, "IsGoodValid", g))
                .Distinct();
        }

        /// <summary>
        /// A conversion fee applies whenever the chosen currency index differs from the port's
        /// region value.
        /// </summary>
        internal static bool ConversionFee(IslandMarket m, int currency)
        {
            return m.GetPort().region != (PortRegion)currency;
        }

        // Audit every unit against copied wallet/stock state. Each step
        // re-checks the supply floor and the wallet bounds before the unit
        // is committed to the batch.
        //
        // The current supply slot is set into the market field during
        // planning because the game's GetSellPrice/GetBuyPrice read the
        // market's own field: that is how each unit can have its own price.
        internal static TradeBatch Quote(EconomyUI ui, TradeAction action, int count)
        {
            var batch = new TradeBatch
            {
                Action = action,
                Count = count,
                Market = Fields.Get<IslandMarket>(ui, "currentIsland"),
                Good = ui.currentSelectedGood
            };
            IslandMarket m = batch.Market;
            // Counts below 1 or above MaxBatch are refused here, so the pricing loop runs between
            // 1 and 20 times.
            if (GameState.currentlyLoading || !m || !CurrencyMarket.instance || PlayerGold.currency == null ||
                count < 1 || count > MaxBatch)
            { batch.Error = "Trade book unavailable"; return batch; }
            batch.Currency = (int)Fields.Get<Currency>(ui, "currentPlayerCurrency");
            if (batch.Currency != m.GetPortRegion() && !m.allowCurrencyConversion)
            { batch.Error = "Wrong currency"; return batch; }
            int g = batch.Good;
            ShipItem prefab = PrefabsDirectory.instance.GetGood(g);
            // Missing prefabs, indexes of 0 or below and two specific indexes are refused.
            if (!prefab || g <= 0 || g == 45 || g == 51)
            { batch.Error = "Cargo unavailable"; return batch; }
            bool buy = action == TradeAction.Buy;
            if (buy && !m.HasGood(g)) { batch.Error = "Not enough stock"; return batch; }

            // Copied as long so credits during planning can pass the int range and be detected
            // instead of wrapping.
            long[] wallet = PlayerGold.currency.Select(x => (long)x).ToArray();
            var cargo = new List<Good>();
            // Restored in the finally block, so every return path, including errors, leaves the
            // market supply as it was found.
            float originalSupply = m.currentSupply[g];
            try
            {
                if (ui.GetComponent<BulkTradeUI>() && ui.GetComponent<BulkTradeUI>().CartSelected)
                {
                    // The out argument writes the failure message straight into batch.Error, so
                    // returning here leaves the batch invalid.
                    batch.Carrier = CartDelivery.Hired(m, out batch.Error);
                    if (!batch.Carrier) return batch;
                    batch.CartCurrency = (int)batch.Carrier.currency;
                }
                if (!buy)
                {
                    // Fewer matching items than requested rejects the whole batch rather than
                    // selling part of it.
                    cargo = SaleGoods(m, g, batch.Carrier).Take(count).ToList();
                    if (cargo.Count < count)
                    { batch.Error = "Not enough " + (batch.Carrier ? "cart" : "warehouse") + " cargo for the full batch"; return batch; }
                }
                if (batch.Carrier)
                {
                    if (!buy) foreach (Good piece in cargo)
                    {
                        ShipItem item = piece.GetComponent<ShipItem>();
                        batch.SaleCartFee += CartDelivery.Fee(batch.Carrier, item, 20);
                        // The storage fee is looked up by the item's position in the carrier's
                        // cargo list; a negative value is turned into an overflow and reported by
                        // the catch below.
                        int storage = batch.Carrier.GetWithdrawPrice(batch.Carrier.cargo.IndexOf(item));
                        if (storage < 0) throw new OverflowException("Storage fee exceeds wallet limit");
                        batch.StorageFee += storage;
                    }
                    else batch.CartUnitFee = CartDelivery.Fee(batch.Carrier, prefab);
                    // Must fit in int because Execute casts CartCharge when debiting it.
                    if (batch.CartCharge > int.MaxValue)
                        throw new OverflowException("Cart fee exceeds wallet limit");
                    // Deducting before the unit loop means units are priced against cash left
                    // after the cart charge; for same-currency purchases the loop's affordability
                    // check therefore includes the fee.
                    wallet[batch.CartCurrency] -= batch.CartCharge;
                    if (wallet[batch.CartCurrency] < 0)
                    { batch.Error = "Not enough cash for cart fees of the full order"; return batch; }
                }
                bool fee = ConversionFee(m, batch.Currency);
                for (int i = 0; i < count; i++)
                {
                    // Supply is shifted by i per unit, so buying 3 from supply 50 prices at 50, 49
                    // and 48, and selling 3 at 50, 51 and 52.
                    m.currentSupply[g] = originalSupply + (buy ? -i : i);
                    // A purchase stops once the shifted supply would fall below the market's
                    // purchase limit.
                    if (buy && m.currentSupply[g] < m.supplyPurchaseLimit)
                    { batch.Error = "Not enough stock for the full batch"; return batch; }
                    int unit = buy ? m.GetBuyPrice(g) : m.GetSellPrice(g);
                    int price = buy
                        ? CurrencyMarket.instance.GetBuyPriceInCurrency((Currency)batch.Currency, unit, fee)
                        : CurrencyMarket.instance.GetSellPriceInCurrency((Currency)batch.Currency, unit, fee);
                    wallet[batch.Currency] += buy ? -price : price;
                    if (buy && wallet[batch.Currency] < 0)
                    { batch.Error = "Not enough money for the full batch"; return batch; }
                    // Checked across all currencies after each unit because Execute writes these
                    // amounts into int slots with checked arithmetic.
                    if (wallet.Any(v => v < int.MinValue || v > int.MaxValue))
                    { batch.Error = "Wallet limit exceeded"; return batch; }
                    batch.Units.Add(new TradeUnit { Cargo = buy ? null : cargo[i], Price = price });
                }
            }
            catch (OverflowException) { batch.Error = "Price or wallet limit exceeded"; }
            finally { m.currentSupply[g] = originalSupply; }
            return batch;
        }

        internal static void Execute(EconomyUI ui, TradeAction action, int count)
        {
            // Quoted again at click time so prices, stock and wallet reflect the current state.
            TradeBatch b = Quote(ui, action, count);
            if (!b.Valid)
            {
                Notice.Show(b.Error ?? "Cargo unavailable");
                ui.RefreshPage();
                return;
            }
            IslandMarket m = b.Market;
            int g = b.Good;
            int c = b.Currency;
            var bought = new List<Good>();

            if (action == TradeAction.Buy)
            {
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Each unit is created above the market, marked sold, registered for
                        // saving and marked missionless.
                        var obj = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.GetGood(g).gameObject,
                            m.transform.position + Vector3.up, CargoPlacement.Frame(m));
                        var gd = obj.GetComponent<Good>();
                        bought.Add(gd);
                        obj.GetComponent<ShipItem>().sold = true;
                        obj.GetComponent<SaveablePrefab>().RegisterToSave();
                        gd.RegisterAsMissionless();
                    }
                    // Cart purchases go to CartDelivery.Stage instead of being placed near the
                    // market.
                    if (b.Carrier) CartDelivery.Stage(b, bought);
                    else
                    {
                        int stowed;
                        // If placement fails, a single item is dropped anyway, while a multi-item
                        // order aborts with NoRoom carrying how many items fit.
                        if (!CargoPlacement.Place(m, bought, out stowed))
                        {
                            if (count > 1) throw new CargoPlacement.NoRoom(stowed, count);
                            CargoPlacement.Drop(m, bought[0]);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only already-created temporary objects are destroyed
                    // before money or market stock changes.
                    foreach (Good gd in bought) if (gd) gd.GetComponent<ShipItem>().DestroyItem();
                    if (Plugin.Log != null) Plugin.Log.LogWarning(e);
                    Notice.Show(e is CargoPlacement.NoRoom
                        ? CargoPlacement.NoRoom.Notice
                        : e.Message + "; no trade was charged.");
                    return;
                }
            }

            // Snapshots of wallet, supply and trade counter allow a failed purchase to be rolled
            // back.
            var beforeCurrency = (int[])PlayerGold.currency.Clone();
            float supply = m.currentSupply[g];
            float traded = m.debugTotalGoodsTraded;
            Executing = true;
            try
            {
                // The cart charge is debited once before any unit; the cast stays in range because
                // Quote rejected charges above int.MaxValue.
                if (b.Carrier) PlayerGold.currency[b.CartCurrency] = checked(PlayerGold.currency[b.CartCurrency] - (int)b.CartCharge);
                for (int i = 0; i < count; i++)
                {
                    var u = b.Units[i];
                    if (action == TradeAction.Sell)
                    {
                        var item = u.Cargo.GetComponent<ShipItem>();
                        // The player goods count is decremented only when the object was actually
                        // in the area's list, and never below zero.
                        if (Fields.Get<List<Good>>(m.GetWarehouseArea(), "goodsInArea").Remove(u.Cargo))
                            m.currentPlayerGoods[g] = Math.Max(0, m.currentPlayerGoods[g] - 1);
                        // Cart cargo is detached from the carrier before the item is destroyed.
                        if (b.Carrier) CartDelivery.Detach(item);
                        item.DestroyItem();
                        m.SellGood(g);
                        PlayerGold.currency[c] = checked(PlayerGold.currency[c] + u.Price);
                    }
                    else
                    {
                        PlayerGold.currency[c] = checked(PlayerGold.currency[c] - u.Price);
                        m.PurchaseGood(g);
                    }
                }
            }
            catch (Exception e)
            {
                // Only purchases roll back: wallet, supply and trade counter are restored, the
                // price report refreshed and the created objects destroyed. For sales the
                // exception is rethrown after Executing is cleared.
                if (action == TradeAction.Buy)
                {
                    Array.Copy(beforeCurrency, PlayerGold.currency, beforeCurrency.Length);
                    m.currentSupply[g] = supply;
                    m.debugTotalGoodsTraded = traded;
                    m.UpdateSelfPriceReportForPlayer();
                    foreach (Good gd in bought) if (gd) gd.GetComponent<ShipItem>().DestroyItem();
                    if (Plugin.Log != null) Plugin.Log.LogError(e);
                    Notice.Show("Order cancelled; no trade was charged.");
                    return;
                }
                throw;
            }
            finally { Executing = false; }

            // Logs and receipts are written after the trade is committed, so a failure here is
            // only logged. Sales log a positive amount and a receipt count of -1; purchases log a
            // negative amount and +1, each with that unit's own price.
            try
            {
                for (int i = 0; i < count; i++)
                {
                    var u = b.Units[i];
                    bool sale = action == TradeAction.Sell;
                    var item = (sale ? u.Cargo : bought[i]).GetComponent<ShipItem>();
                    if (DayLogs.instance) DayLogs.instance.dayLogs[c].LogTransaction(
                        sale ? u.Price : -u.Price, item);
                    if (EconomyUIReceiptScribe.instance)
                        EconomyUIReceiptScribe.instance.AddTransaction(g, sale ? -1 : 1,
                            u.Price, c);
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("Trade completed, but receipt display failed: " + e); }
            // The cart charge is logged once, in the cart's currency, as cart hire.
            if (b.Carrier)
            {
                if (action == TradeAction.Buy) GameState.loadedCargoIntoCart = true;
                if (DayLogs.instance) DayLogs.instance.dayLogs[b.CartCurrency].LogTransaction(
                    -(int)b.CartCharge, TransactionCategory.CartHire);
            }
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            // Runs after Executing is cleared, so this refresh is not skipped.
            ui.RefreshPage();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), "BuyGood")]
    internal static class BulkBuyPatch
    {
        /// <summary>
        /// Returning false skips the game's own BuyGood; the quantity depends on modifier keys
        /// while over the buy button.
        /// </summary>
        private static bool Prefix(EconomyUI __instance)
        {
            var button = Fields.Get<EconomyUIButton>(__instance, "buyButton");
            BulkTrade.Execute(__instance, TradeAction.Buy, BulkTrade.Quantity(button));
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), "SellGood")]
    internal static class BulkSellPatch
    {
        private static bool Prefix(EconomyUI __instance)
        {
            var button = Fields.Get<EconomyUIButton>(__instance, "sellButton");
            // Same as the buy path, using the sell button and a sale action.
            BulkTrade.Execute(__instance, TradeAction.Sell, BulkTrade.Quantity(button));
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), "RefreshPage")]
    internal static class BatchedPagePatch
    {
        /// <summary>
        /// Skips the game's refresh only while a batch is being applied.
        /// </summary>
        private static bool Prefix() { return !BulkTrade.Executing; }
    }
}
