/*
 * Carries the tunable numbers that FoodPreferenceService reads for tier modifiers, acquired taste
 * and cravings, created through Load from the mod config.
 */
using Vintagestory.API.Common;

namespace FoodPreferences;

/// <summary>
/// Read from ModConfig/foodpreferences.json, which is written with these defaults when missing.
/// Modifiers are fractions: 0.15 is +15%.
/// </summary>
public sealed class FoodPreferenceSettings
{
  public const string FileName = "foodpreferences.json";

  public bool AcquiredTasteEnabled { get; set; } = true;
  public float FavoriteModifier { get; set; } = 0.3f;
  public float LikedModifier { get; set; } = 0.15f;
  public float NeutralModifier { get; set; } = 0;
  public float DislikedModifier { get; set; } = -0.15f;
  public float HatedModifier { get; set; } = -0.3f;
  /// <summary>
  /// At the defaults a window adds at most 200 toward this 600, so a food moves up a tier only
  /// after bites in three windows, the third opening at least 48 game hours after the first.
  /// </summary>
  public float AcquiredTasteThreshold { get; set; } = 600;
  public float AcquiredTasteWindowCap { get; set; } = 200;
  public float AcquiredTasteWindowHours { get; set; } = 24;
  public int MaxActiveCravings { get; set; } = 2;
  public float CravingDurationHours { get; set; } = 48;

  public static FoodPreferenceSettings Load(ICoreAPI api)
  {
    FoodPreferenceSettings settings = api.LoadModConfig<FoodPreferenceSettings>(FileName);
    if (settings is null)
    {
      settings = new FoodPreferenceSettings();
      api.StoreModConfig(settings, FileName);
    }

    return settings;
  }
}
