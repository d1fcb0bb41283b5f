/*
 * Harmony patches attach a BulkTradeUI to the trade book when it opens, clear its cart choice for
 * each session, and rerun its Refresh after every page refresh, so its labels overwrite what the
 * page just drew. Another patch filters the crouch key so it is ignored while the book is active.
 * BulkTradeUI adds a cart checkbox and a fee note, and it relabels the buy and sell buttons. It
 * also polls in LateUpdate, refreshing when the held quantity key or the hovered button changes,
 * or every 0.15 seconds. TextFit shrinks labels to a width limit, and BookButton runs a callback
 * and frees the mesh and material it owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace BetterTradeBook
{
    /// <summary>
    /// Runs after RefreshPage, so the bulk labels always replace the page's own text.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), nameof(EconomyUI.RefreshPage))]
    static class BulkRefreshPatch { static void Postfix(EconomyUI __instance) { var c = __instance.GetComponent<BulkTradeUI>(); if (c) c.Refresh(); } }
    [HarmonyLib.HarmonyPatch(typeof(EconomyUI), "OpenUI")]
    static class CartSessionPatch
    {
        /// <summary>
        /// Attach is guarded against duplicates, so calling it on every open only builds the
        /// controls once; the cart choice is then cleared for each session.
        /// </summary>
        static void Prefix(EconomyUI __instance)
        { BulkTradeUI.Attach(__instance); var c = __instance.GetComponent<BulkTradeUI>(); if (c) c.ResetCart(); }
    }
    // Holding Ctrl in the trade book would also press the crouch key; ignore that key while the book is open.
    [HarmonyLib.HarmonyPatch(typeof(PlayerCrouching), "Update")]
    static class BookCrouchPatch
    {
        /// <summary>
        /// Receives the key result left on the stack. It returns true only when the key is pressed
        /// and the book is closed: pressed with uiActive true gives false.
        /// </summary>
        internal static bool NotInBook(bool pressed) { return pressed && (!EconomyUI.instance || !EconomyUI.instance.uiActive); }
        static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var keyDown = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName("GameInput"), "GetKeyDown");
            var list = instructions.ToList();
            var index = keyDown == null ? -1 : list.FindIndex(c => c.Calls(keyDown));
            // Without exactly one GetKeyDown call the patch cannot tell which check is the crouch
            // key, so the method is left unchanged.
            if (index < 0 || list.Count(c => c.Calls(keyDown)) != 1)
            { Plugin.Log?.LogWarning("Crouch key check not found; Ctrl in the trade book may still crouch."); return list; }
            // Inserted right after the call, so NotInBook consumes GetKeyDown's bool and leaves
            // its own in place for the original branch.
            list.Insert(index + 1, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, HarmonyLib.AccessTools.Method(typeof(BookCrouchPatch), nameof(NotInBook))));
            return list;
        }
    }
    [DefaultExecutionOrder(1000)]
    public sealed partial class BulkTradeUI : MonoBehaviour
    {
        /// <summary>
        /// previousKey, previousHover and timer throttle Refresh; hover is 1 over buy, 2 over sell
        /// and 0 otherwise.
        /// </summary>
        EconomyUI ui; EconomyUIButton buy, sell; int previousKey = -1, previousHover = -1; float timer;
        BookButton cart; TextMesh cartMark, cartLabel, note; GameObject cartRoot; IslandMarket cartMarket; bool cartSelected;
        float buyTextSize, sellTextSize; TextMesh storageLabel; string storageLabelText;
        /// <summary>
        /// The stored flag only counts while the book is open, nothing is loading, and the market
        /// it was set for is still the current one, so changing port drops the cart choice.
        /// </summary>
        internal bool CartSelected { get { return cartSelected && ui && ui.uiActive && !GameState.currentlyLoading && cartMarket == Fields.Get<IslandMarket>(ui, "currentIsland"); } }
        internal static void Attach(EconomyUI ui)
        {
            if (ui.GetComponent<BulkTradeUI>()) return;
            try
            {
                var c = ui.gameObject.AddComponent<BulkTradeUI>(); c.ui = ui;
                c.buy = Fields.Get<EconomyUIButton>(ui, "buyButton"); c.sell = Fields.Get<EconomyUIButton>(ui, "sellButton");
                c.buyTextSize = Fields.Get<TextMesh>(c.buy, "text").characterSize;
                c.sellTextSize = Fields.Get<TextMesh>(c.sell, "text").characterSize;
                // The storage label is found by its text, and the original text is kept so it can
                // be restored after swapping in "hired cart".
                c.storageLabel = ui.GetComponentsInChildren<TextMesh>(true).FirstOrDefault(t => t.text.Contains("storage area"));
                if (c.storageLabel) c.storageLabelText = c.storageLabel.text;
                c.CreateCartControl();
                foreach (var b in new[] { c.buy, c.sell })
                {
                    var t = Fields.Get<TextMesh>(b, "text");
                    if (!t || t.GetComponent<TextFit>()) continue;
                    var fit = t.gameObject.AddComponent<TextFit>(); fit.originalScale = t.transform.localScale;
                    // Labels may use 92% of their button mesh's width, measured in the text's
                    // parent frame.
                    var mesh = b.GetComponent<MeshRenderer>(); fit.maxWidth = BookUI.InFrameBounds(mesh, t.transform.parent).size.x * 0.92f;
                }
            }
            catch (Exception e) { BookLog.Error("building the bulk and cart controls; the book works without them", e); }
        }
        void LateUpdate()
        {
            try
            {
                // cartRoot hangs under the HUD canvas rather than under this component, so it has
                // to be shown and hidden by hand.
                if (cartRoot) cartRoot.SetActive(ui && ui.uiActive);
                // Closing the book or loading a game clears the cart choice.
                if (!ui || !ui.uiActive || GameState.currentlyLoading) { cartSelected = false; return; }
                var key = BulkTrade.HeldQuantity(); int hover = ButtonHover.IsOver(buy) ? 1 : ButtonHover.IsOver(sell) ? 2 : 0;
                timer -= Time.unscaledDeltaTime;
                // A change of key or hover refreshes at once; otherwise Refresh still runs at
                // least every 0.15 seconds.
                if (key != previousKey || hover != previousHover || timer <= 0) { previousKey = key; previousHover = hover; timer = 0.15f; Refresh(); }
            }
            catch (Exception e) { BookLog.Error("updating the bulk and cart controls", e); }
        }
        internal void Refresh()
        {
            try
            {
                // Skipped while a bulk trade is executing, so labels are not rebuilt mid-trade.
                if (!ui || !ui.uiActive || GameState.currentlyLoading || BulkTrade.Executing) return;
                var market = Fields.Get<IslandMarket>(ui, "currentIsland"); if (cartMarket != market) { cartMarket = market; cartSelected = false; }
                var carrier = CartDelivery.Hired(market, out string status);
                // Hired returns a null status when a cart is available, so the default fee text
                // shows then; otherwise the reason appears as the checkbox description.
                cart.unclickable = false; cart.description = cartSelected ? "Use warehouse cargo for purchases and sales instead" : status ?? "Buy: load into your hired cart (10x normal transport fee). Sell: sell from that cart (20x normal transport fee plus storage). Cart fees require cash upfront.";
                cartMark.text = cartSelected ? "x" : "";
                // Keeps the first line of the goods-amount text and replaces the second with the
                // number of the selected good in the cart, or 0 when no cart is found.
                if (market && CartSelected) { var t = Fields.Get<TextMesh>(ui, "textGoodAmounts"); var l = t.text.Split('\n'); t.text = l[0] + "\n" + (carrier ? BulkTrade.SaleGoods(market, ui.currentSelectedGood, carrier).Count() : 0); }
                if (storageLabel) storageLabel.text = CartSelected ? storageLabelText.Replace("storage area", "hired cart") : storageLabelText;
                Apply(buy, TradeAction.Buy, BulkTrade.Quantity(buy)); Apply(sell, TradeAction.Sell, BulkTrade.Quantity(sell));
                // The note is filled only when a market is set; it appears when the player's
                // currency incurs a conversion fee at this market.
                if (market) note.text = BulkTrade.ConversionFee(market, (int)Fields.Get<Currency>(ui, "currentPlayerCurrency")) ? "Exchange fees included" : "";
            }
            catch (Exception e) { BookLog.Error("refreshing the bulk labels", e); }
        }
        internal void ResetCart() { cartSelected = false; cartMarket = ui ? Fields.Get<IslandMarket>(ui, "currentIsland") : null; }
        internal void ToggleCart()
        {
            var market = Fields.Get<IslandMarket>(ui, "currentIsland");
            // Turning the cart on requires a hired cart, and on failure the reason is shown;
            // turning it off is always allowed.
            if (!CartSelected && !CartDelivery.Hired(market, out string reason)) { Notice.Show(reason); Refresh(); return; }
            // RefreshPage triggers the postfix above, which in turn runs Refresh.
            cartSelected = !CartSelected; ui.RefreshPage();
        }
        void CreateCartControl()
        {
            // The HUD canvas is taken as the buy button's great-grandparent, so the cart controls
            // sit in the same space as the page.
            var source = buy.GetComponent<MeshRenderer>(); var hudCanvas = source.transform.parent.parent.parent;
            cartRoot = new GameObject("Trade book cart delivery"); cartRoot.layer = source.gameObject.layer; cartRoot.transform.SetParent(hudCanvas, false);
            var font = Fields.Get<TextMesh>(ui, "textBuyPrice").font;
            cartLabel = BookUI.Text(cartRoot.transform, font, "Load to/sell from cart", 0.311f, -0.032f, 0.012f, 0.122f, TextAnchor.MiddleLeft);
            cartMark = BookUI.Text(cartRoot.transform, font, "", 0.299f, -0.032f, 0.014f, 0.009f, TextAnchor.MiddleCenter);
            var holder = new GameObject("Cart delivery checkbox"); holder.layer = cartRoot.layer; holder.transform.SetParent(cartRoot.transform, false);
            holder.transform.localPosition = BookUI.Position(0.299f, -0.032f, 0.022f);
            var verts = new List<Vector3>(); var tris = new List<int>(); const float r = 0.0055f;
            // Four thin strips form a square outline of half-size 0.0055 with walls 0.0006 thick
            // (0.0055 - 0.0049).
            AddRect(verts, tris, -r, -r, r, -0.0049f); AddRect(verts, tris, -r, 0.0049f, r, r); AddRect(verts, tris, -r, -r, -0.0049f, r); AddRect(verts, tris, 0.0049f, -r, r, r);
            var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mat = new Material(source.sharedMaterial) { color = Color.black }; holder.AddComponent<MeshRenderer>().sharedMaterial = mat;
            cart = holder.AddComponent<BookButton>(); cart.action = ToggleCart; cart.ownedMesh = mesh; cart.ownedMaterial = mat;
            // The collider is far wider than the 0.011 outline, so more than the small box
            // responds to clicks.
            var collider = holder.AddComponent<BoxCollider>(); collider.center = new Vector3(-0.064f, 0, 0); collider.size = new Vector3(0.142f, 0.008f, 0.019f);
            // The original conversion text is hidden, and the italic note below takes its place.
            var old = Fields.Get<TextMesh>(ui, "textConversionInfo"); old.gameObject.SetActive(false);
            note = BookUI.Text(cartRoot.transform, old.font, "", 0.205f, -0.032f, 0.011f, 0.083f, TextAnchor.MiddleLeft);
            note.fontStyle = FontStyle.Italic; cartRoot.SetActive(false);
        }
        /// <summary>
        /// Adds one quad in the XZ plane at y = 0 as two triangles sharing vertex i.
        /// </summary>
        static void AddRect(List<Vector3> v, List<int> t, float x1, float z1, float x2, float z2)
        { int i = v.Count; v.Add(new Vector3(x1, 0, z1)); v.Add(new Vector3(x2, 0, z1)); v.Add(new Vector3(x2, 0, z2)); v.Add(new Vector3(x1, 0, z2)); t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 }); }
    }
    public sealed class BookButton : GoPointerButton
    {
        internal Action action; internal Material ownedMaterial; internal Mesh ownedMesh;
        public override void OnActivate() { if (!unclickable) action?.Invoke(); }
        /// <summary>
        /// The mesh and material were created at runtime for this button, so they are destroyed
        /// with it.
        /// </summary>
        void OnDestroy() { if (ownedMaterial) Destroy(ownedMaterial); if (ownedMesh) Destroy(ownedMesh); }
    }
    // Extreme labels scale down without ever wrapping to another row.
    public sealed class TextFit : MonoBehaviour
    {
        internal float maxWidth; internal Vector3 originalScale; string last; TextMesh text;
        void LateUpdate()
        {
            // Width is recomputed only when the text changes.
            if (!text) text = GetComponent<TextMesh>(); if (last == text.text) return; last = text.text;
            // The scale is reset before measuring, and glyphs are requested so that
            // GetCharacterInfo can find them.
            transform.localScale = originalScale; text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
            float width = 0, current = 0;
            foreach (char c in text.text)
            {
                if (c == '\n') { width = Mathf.Max(width, current); current = 0; continue; }
                // Widths are summed per row, and the widest row decides the result. For example,
                // maxWidth 0.1 and width 0.125 scale the label to 0.8 of its original size.
                if (text.font.GetCharacterInfo(c, out CharacterInfo info, text.fontSize, text.fontStyle)) current += info.advance * 0.1f * text.characterSize * originalScale.x;
            }
            width = Mathf.Max(width, current);
            if (width > maxWidth) transform.localScale = originalScale * (maxWidth / width);
        }
    }
}
