namespace FoodPreferences;

public static class FoodPreferenceColors
{
  /// <summary>
  /// RGBA from gold for favorites through green, grey and orange to red for hated foods.
  /// </summary>
  public static double[] GetTierColor(FoodPreferenceTier tier) =>
    tier switch
    {
      FoodPreferenceTier.Favorite => new[] { 1.0, 0.84, 0.3, 1.0 },
      FoodPreferenceTier.Liked => new[] { 0.55, 0.9, 0.45, 1.0 },
      FoodPreferenceTier.Disliked => new[] { 1.0, 0.6, 0.3, 1.0 },
      FoodPreferenceTier.Hated => new[] { 1.0, 0.35, 0.35, 1.0 },
      _ => new[] { 0.85, 0.85, 0.85, 1.0 },
    };
}
