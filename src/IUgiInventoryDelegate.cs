namespace PrivoTia
{
    /// <summary>
    /// Part of the application code you will need to write is a class derived from this interface.
    /// </summary>
    public interface IUgiInventoryDelegate
    {
        /// <summary>
        /// Marks the start of a scan. The per-tag callbacks below belong to the interval between
        /// this call and InventoryDidStop.
        /// </summary>
        void InventoryDidStart();
        /// <summary>
        /// The result value tells why the scan ended. Any UI state opened in InventoryDidStart
        /// should be closed here.
        /// </summary>
        void InventoryDidStop(UgiInventory.InventoryResults result);
        /// <summary>
        /// The returned bool is this delegate's answer for the given EPC.
        /// </summary>
        bool InventoryFilter(UgiEpc epc);
        /// <summary>
        /// The firstFind flag separates a change on a newly found tag from a change on one already
        /// reported.
        /// </summary>
        void InventoryTagChanged(UgiTag tag, bool firstFind);
        /// <summary>
        /// The detailedPerReadData array may be empty, so handlers should check its length before
        /// indexing.
        /// </summary>
        void InventoryTagFound(UgiTag tag, UgiDetailedPerReadData[] detailedPerReadData);
        /// <summary>
        /// The count parameter carries how many further finds this call reports, so a single call
        /// can stand for several reads.
        /// </summary>
        void InventoryTagSubsequentFinds(UgiTag tag, int count, UgiDetailedPerReadData[] detailedPerReadData);
        /// <summary>
        /// Called with no arguments, so any per-interval state must be kept by the implementer.
        /// </summary>
        void InventoryHistoryInterval();
    }
}
