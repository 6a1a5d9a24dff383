using System.Globalization;

namespace Bramezo.Battling;

/// <summary>
/// The shown texts of the match announcements.
/// </summary>
public static class BattlingAnnouncements
{
    /// <summary>A line's shown text; <paramref name="round"/> is the match's round.</summary>
    public static string Text(BattlingAnnouncement line, int round) => line switch
    {
        BattlingAnnouncement.Round    => "ROUND " + round.ToString(CultureInfo.InvariantCulture),
        BattlingAnnouncement.Ready    => "READY",
        BattlingAnnouncement.Fight    => "FIGHT!!",
        BattlingAnnouncement.KnockOut => "KNOCK OUT!!",
        BattlingAnnouncement.Draw     => "DRAW GAME",
        BattlingAnnouncement.Practice => "PRACTICE",
        _                             => "START",
    };
}
