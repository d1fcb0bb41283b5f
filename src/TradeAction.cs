namespace BetterTradeBook
{
    /// <summary>
    /// The side of the trade book a batch runs on.
    /// </summary>
    enum TradeAction
    {
        Buy,
        Sell
    }
}
