namespace TaldeTo.Engine.Live;

/// <summary>Asset class of a paper account: US stock or crypto.</summary>
public enum PaperMarket
{
    /// <summary>
    /// Declaration order sets the underlying values: UsStock is 0 and Crypto is 1.
    /// </summary>
    UsStock,
    Crypto,
}
