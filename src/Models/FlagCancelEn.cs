/*
 * Two cancel flag states; NoNeed, value 0, is the default.
 */
namespace ValtaRo.Models
{
    public enum FlagCancelEn
    {
        NoNeed,
        Canceled
    }
}
