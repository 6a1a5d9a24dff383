/*
 * Three positional value records; RewardItem, unlike the readonly two, has settable properties.
 */
namespace Bramezo.Combat;

public readonly record struct EnemyDrop(int Class, int Item, int Chance);

public readonly record struct AbilityNotice(int Slot, int Kind, int Ability, int Character);

public record struct RewardItem(int Category, int Item, int Quantity);
