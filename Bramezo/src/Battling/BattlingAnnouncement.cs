/*
 * Numbers the seven battle announcements explicitly from Round 0 to Start 6.
 */
namespace Bramezo.Battling;

/// <summary>Battle announcements, <c>FUN_80027C14</c>.</summary>
public enum BattlingAnnouncement
{
    Round = 0,
    Ready = 1,
    Fight = 2,
    KnockOut = 3,
    Draw = 4,
    Practice = 5,
    Start = 6,
}
