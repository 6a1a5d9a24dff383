namespace Bramezo.Menu;

/// <summary>
/// Buy phase: one item of stock with its wearer table and the cost.
/// </summary>
public sealed record MenuShopBuyView(
    MenuShopRow[] Rows, int Cursor, int Scroll, int Count, int ListTicks,
    int Item, int DescriptionWidth, int Stored, int StoredWidth,
    MenuShopWearer[] Shown, uint Gold, uint Cost, uint Left, int LabelWidth);

/// <summary>
/// One party member's row in the wearer table in Shown, each stat carrying its own Falls flag.
/// </summary>
public sealed record MenuShopWearer(
    int Character, bool Admits, bool Wears, int Attack = 0, bool AttackFalls = false,
    int Defence = 0, bool DefenceFalls = false);
