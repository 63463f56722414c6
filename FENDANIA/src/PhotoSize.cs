/*
 * Size choices for photos, from Small up to Full, plus Custom and MaxWidthHeight.
 */
namespace FENDANIA
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        Custom,
        MaxWidthHeight
    }
}
