/*
 * Enumerates ten named curse kinds, numbered from zero in declaration order.
 */
namespace ChaosCarnival.Features
{
    public enum CurseKind
    {
        BubbleGuts,
        Jitters,
        Decay,
        Radiation,
        Confession,
        Sloth,
        Helium,
        Blind,
        Magnet,
        Possession
    }
}
