namespace Bramezo;

/// <summary>Character-specific weapon library record.</summary>
public readonly record struct CharacterWeapon(
    string Name, int Mask, int Class, int Trait0, int Trait2, int Trait3, int Power, string Description);

/// <summary>Character-specific accessory library record.</summary>
public readonly record struct CharacterAccessory(
    string Name, int Mask, int Armour, int Effect, int Value, int Amount, int Select, int Group, string Description);

/// <summary>Display-stat subset from attack through agility.</summary>
public readonly record struct CharacterDisplayStats(
    int Attack, int Hit, int Defence, int Evade, int Ether, int EtherDefence, int Agility);
