/*
 * Table letters; each value's name becomes a segment of the request path.
 */
namespace Dravodor.KursyWalutNBP
{
    public enum TypTabeliKursuNBP
    {
        A,
        B,
        C
    }
}
