namespace IngenicoService
{
    /// <summary>
    /// Item types of the GMP3 ItemSale record (itemType byte).
    /// </summary>
    public enum IngenicoItemType : byte
    {
        /// <summary>
        /// A byte enum, so the value fits the record's single itemType byte.
        /// </summary>
        ITEM_SALE = 0
    }
}
