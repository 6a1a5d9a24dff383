namespace Bramezo.Menu;

/// <summary>Selected-gear comparison for one pilot.</summary>
public sealed record MenuGearShopPilot(
    int Character, int Gear, bool Admits, bool Wears,
    int Attack, bool AttackFalls, int Defence, bool DefenceFalls);

/// <summary>Static part of one text row.</summary>
public sealed record MenuGearShopRow(
    int Kind, int Item, int Price, int NameWidth, int PriceWidth, bool Bright, int Chosen);
