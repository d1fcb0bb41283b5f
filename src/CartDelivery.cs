/*
 * Checks whether the current market has a hired cargo cart within reach, prices the cart fee for
 * an item, and moves goods into that cart. BulkTradeUI uses Hired for its labels and toggle, and
 * Stage calls it again before loading. Stage checks every good before moving any, so one bad item
 * leaves nothing loaded. Detach removes an item from the cargo of every carrier.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace BetterTradeBook
{
    static class CartDelivery
    {
        internal static CargoCarrier Hired(IslandMarket market, out string error)
        {
            // The error is preset, so each early null return carries a message; it is cleared only
            // on success.
            error = "Hire this port's cargo transport first"; var storage = CargoStorageUI.instance; if (!market || !storage) return null;
            var carrier = Fields.Get<CargoCarrier>(storage, "currentCarrier"); var dude = Fields.Get<Transform>(storage, "currentDude");
            var port = market.GetComponent<Port>(); var home = port && port.island ? port.island.GetComponentInParent<IslandHorizon>() : market.GetComponentInParent<IslandHorizon>();
            if (!home) { error = "Cargo transport unavailable at this port"; return null; }
            var delivery = dude ? dude.GetComponent<CargoTransportDude>() : null;
            var deliveryScene = dude ? dude.GetComponentInParent<IslandSceneryScene>() : null;
            // Uses the transport dude's own carrier index when it stands in this island's scenery;
            // otherwise it uses the island index.
            int marketIndex = deliveryScene && deliveryScene.parentIslandIndex == home.islandIndex && delivery ? delivery.carrierIndex : home.islandIndex;
            // The carrier must be the one registered at that index and belong to that port, and
            // the dude must be present, on this island, and within 180 units of observerMirror.
            if (!carrier || CargoCarrier.carriers == null || marketIndex < 0 || marketIndex >= CargoCarrier.carriers.Length || carrier != CargoCarrier.carriers[marketIndex] || carrier.portIndex != marketIndex || !dude || (deliveryScene && deliveryScene.parentIslandIndex != home.islandIndex) || (delivery && delivery.carrierIndex != marketIndex) || !Refs.observerMirror || Vector3.Distance(Refs.observerMirror.transform.position, dude.position) > 180f) return null;
            error = null; return carrier;
        }
        internal static int Fee(CargoCarrier carrier, ShipItem item, int multiplier = 10)
        {
            int fee = carrier.GetTransportPrice(item);
            if (fee < 0) throw new OverflowException("Cart fee exceeds wallet limit");
            // A negative price and an overflowing multiply both throw; a price of 50 gives 500 at
            // the default multiplier.
            return checked(fee * multiplier);
        }
        internal static void Stage(TradeBatch batch, List<Good> goods)
        {
            // The cart must still be the one recorded in the batch when it was built.
            var carrier = Hired(batch.Market, out string err); if (!carrier || carrier != batch.Carrier) throw new InvalidOperationException(err ?? "Cart service changed");
            foreach (var good in goods)
            {
                var item = good.GetComponent<ShipItem>(); if (!item.GetItemRigidbody() || !item.GetComponent<Collider>() || item is ShipItemCrate && item.amount <= 0 || Fee(carrier, item) != batch.CartUnitFee) throw new InvalidOperationException("Cargo cannot be loaded into the cart");
            }
            foreach (var good in goods)
            {
                var item = good.GetComponent<ShipItem>();
                // Scale zero hides the item inside the cart, and its storage days restart at 0.
                item.GetItemRigidbody().EnterInventorySlot(carrier.transform); item.InsertIntoCargoCarrier(carrier); item.transform.localScale = Vector3.zero; item.daysInStorage = 0; carrier.cargo.Add(item);
            }
        }
        internal static void Detach(ShipItem item)
        {
            if (CargoCarrier.carriers == null) return;
            bool found = false;
            foreach (var carrier in CargoCarrier.carriers) if (carrier) found |= carrier.cargo.Remove(item);
            // Coroutines on the rigidbody stop only if the item was actually removed from some
            // carrier.
            if (found && item.GetItemRigidbody()) item.GetItemRigidbody().StopAllCoroutines();
        }
    }
}
