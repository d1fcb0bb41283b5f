using UnityEngine;
namespace BetterTradeBook
{
    public sealed partial class BulkTradeUI
    {
        /// <summary>
        /// Labels the button with the quantity a click trades, at the label's original character size,
        /// and describes the batch that quantity would trade: its breakdown, or the reason it cannot run.
        /// </summary>
        void Apply(EconomyUIButton button, TradeAction action, int count)
        {
            var text = Fields.Get<TextMesh>(button, "text"); text.characterSize = action == TradeAction.Buy ? buyTextSize : sellTextSize;
            text.text = (action == TradeAction.Buy ? "Buy " : "Sell ") + count;
            button.description = BulkTrade.Quote(ui, action, count).Breakdown();
        }
    }
}
