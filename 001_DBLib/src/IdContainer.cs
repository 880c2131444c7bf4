namespace DBLib
{
    /// <summary>
    /// A block of consecutive IDs fetched at once for one table.
    /// </summary>
    public class IdContainer
    {
        private int NextId;

        /// <summary>
        /// IDs of the block not handed out yet.
        /// </summary>
        public int NumberOfUnusedIds;

        public IdContainer(int firstId, int count)
        {
            NextId = firstId;
            NumberOfUnusedIds = count;
        }

        /// <summary>
        /// Hands out the next ID of the block.
        /// </summary>
        public int GetNextID()
        {
            NumberOfUnusedIds--;
            return NextId++;
        }
    }
}
