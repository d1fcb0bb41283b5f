namespace BetterTradeBook
{
    /// <summary>
    /// Internal by default; members take implicit values, Buy 0 and Sell 1.
    /// </summary>
    enum TradeAction
    {
        Buy,
        Sell
    }
}
