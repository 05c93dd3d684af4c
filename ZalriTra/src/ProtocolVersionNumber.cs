namespace ZalriTra
{
    /// <summary>
    /// Must equal the server's protocol version. Change both sides together.
    /// </summary>
    public static class ProtocolVersionNumber
    {
        /// <summary>MUST Respect server protocol Version number</summary>
        public const int Value = 9;
    }
}
