/*
 * Holds a key and its localized text as a settable pair.
 */
namespace SphinxLib.Network
{
    public class Quickstart
    {
        public string Key { get; set; }
        public string LocalizedValue { get; set; }
    }
}
