namespace Pockets.Domain
{
    /// <summary>
    /// Valuable sizes in the game's volume order 0..6. SizePolicy relies on both the order and the
    /// values.
    /// </summary>
    internal enum PocketSize
    {
        Tiny,
        Small,
        Medium,
        Big,
        Wide,
        Tall,
        VeryTall
    }
}
