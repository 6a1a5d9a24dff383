namespace Bramezo;

/// <summary>One selectable gear command with its prebuilt description and cost: Abilities or Ether.</summary>
public readonly record struct GearAbility(string Name, string Description, int Cost, bool Party);
