/*
 * Enumerates five logo layouts, each pinned to an explicit integer value.
 */
namespace CyteRel.Native
{
    internal enum LogoComposition
    {
        Horizontal = 0,
        Divided = 1,
        Trailing = 2,
        Stacked = 3,
        Crest = 4
    }
}
