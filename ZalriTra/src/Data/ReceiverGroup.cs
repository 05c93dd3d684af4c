namespace ZalriTra.Data
{
    /// <summary>
    /// Defines which players receive a custom event.
    /// </summary>
    public enum ReceiverGroup : byte
    {
        /// <summary>
        /// Others is 0, so a default ReceiverGroup excludes the sender.
        /// </summary>
        Others = 0,

        All = 1,

        MasterClient = 2,
    }
}
