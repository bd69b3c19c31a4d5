/*
 * Lists three player states, implicitly numbered 0, 1 and 2 in declared order.
 */
namespace PelbeNex;

public enum PlayerStatus
{
    Connected,
    NotConnected,
    NotLinked,
}
