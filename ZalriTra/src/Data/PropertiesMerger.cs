/*
 * Copies every source entry into the target, assigning only when the values differ by Equals;
 * target keys that are missing from the source are kept.
 */
using System.Collections;

namespace ZalriTra.Data
{
    public static class PropertiesMerger
    {
        public static void MergePlayerProps(Hashtable aTarget, Hashtable aSource)
        {
            if (ReferenceEquals(aTarget, aSource)) return;

            foreach (DictionaryEntry entry in aSource)
            {
                // A missing key reads as null, so a null source value for an absent key is never
                // added.
                if (!Equals(aTarget[entry.Key], entry.Value))
                {
                    aTarget[entry.Key] = entry.Value;
                }
            }
        }
    }
}
