using Vintagestory.API.Common;

namespace FoodPreferences;

/// <summary>
/// Stored as its int value; a lower value is a better liked tier.
/// </summary>
public enum FoodPreferenceTier
{
  Favorite,
  Liked,
  Neutral,
  Disliked,
  Hated,
}

/// <summary>
/// Named as the game's food categories, so a category maps to the group of the same name.
/// </summary>
public enum FoodCravingGroup
{
  Fruit,
  Vegetable,
  Grain,
  Protein,
  Dairy,
}

public static class FoodPreferenceTierExtensions
{
  public static string DisplayName(this FoodPreferenceTier tier) => tier.ToString();
}

public sealed record FoodPreferenceListEntry(ItemStack Stack, string Name, string Code, FoodPreferenceTier Tier);

public sealed record FoodCravingEntry(ItemStack Stack, string Name, FoodCravingGroup FoodGroup, double ExpiresTotalHours);

/// <summary>
/// The default value is inactive: the food has no acquired-taste progress.
/// </summary>
public readonly record struct AcquiredTasteProgressInfo(
  bool IsActive,
  float Progress,
  float Threshold,
  float WindowProgress,
  float WindowCap,
  float WindowHours,
  float WindowRefreshHoursRemaining
);
