namespace SphinxLib.Network
{
    /// <summary>
    /// Counts the tries of a download against a maximum.
    /// </summary>
    public class DownloadRetry
    {
        private readonly int _maxTries;

        public DownloadRetry(int maxTries)
        {
            _maxTries = maxTries;
        }

        /// <summary>
        /// The tries counted so far.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Counts a try and tells whether it may run.
        /// </summary>
        public bool TryCount()
        {
            Count++;
            return Count <= _maxTries;
        }

        public void Reset()
        {
            Count = 0;
        }
    }
}
