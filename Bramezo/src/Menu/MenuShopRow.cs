namespace Bramezo.Menu;

/// <summary>One row of the shop list: the item, its price, the widths of its name and price, whether it is affordable, and its chosen value.</summary>
public sealed record MenuShopRow(int Item, int Price, int NameWidth, int PriceWidth, bool Affordable, int Chosen);
