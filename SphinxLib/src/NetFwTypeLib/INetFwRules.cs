/*
 * Declares a member-less COM interface that TypeIdentifier matches to its COM type by the given
 * GUID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport]
    [TypeIdentifier]
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    public interface INetFwRules
    {
    }
}
