/*
 * Four transaction states; Unknown, value 0, is the default.
 */
namespace ValtaRo.Helpers
{
    public enum TransctionStatusEn
    {
        Unknown,
        NotSuccess,
        InProgress,
        Success
    }
}
