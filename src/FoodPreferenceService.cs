using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace FoodPreferences;

/// <summary>
/// Reads and writes a player's preferences in the player entity's watched tree "foodpreferences":
/// "tiers" (food code to tier), "cravings" (food code to expiry in total game hours) and
/// "acquiredtaste" (food code to its progress and its current window). The game saves that tree
/// with the player and syncs it to the client.
/// </summary>
public sealed class FoodPreferenceService
{
  public const string PreferencesRootKey = "foodpreferences";
  private const string TiersKey = "tiers";
  private const string CravingsKey = "cravings";
  private const string AcquiredTasteKey = "acquiredtaste";
  private const string ProgressKey = "progress";
  private const string WindowStartKey = "windowstart";
  private const string WindowProgressKey = "windowprogress";

  private readonly FoodPreferenceSettings settings;

  public FoodPreferenceService(FoodPreferenceSettings settings)
  {
    this.settings = settings;
  }

  public bool IsAcquiredTasteEnabled() => settings.AcquiredTasteEnabled;

  public float GetTierModifier(FoodPreferenceTier tier) =>
    tier switch
    {
      FoodPreferenceTier.Favorite => settings.FavoriteModifier,
      FoodPreferenceTier.Liked => settings.LikedModifier,
      FoodPreferenceTier.Disliked => settings.DislikedModifier,
      FoodPreferenceTier.Hated => settings.HatedModifier,
      _ => settings.NeutralModifier,
    };

  public bool CanGainAcquiredTaste(FoodPreferenceTier tier) => tier is FoodPreferenceTier.Disliked or FoodPreferenceTier.Hated;

  /// <summary>
  /// Gives a player who has no tiers yet one tier for every food of the world, drawn from the
  /// world's random. Variants of a food share the entry of its normalized code.
  /// </summary>
  public void AssignTiers(IPlayer player, IWorldAccessor world)
  {
    ITreeAttribute root = player.Entity.WatchedAttributes.GetOrAddTreeAttribute(PreferencesRootKey);
    if (root.HasAttribute(TiersKey))
    {
      return;
    }

    ITreeAttribute tiers = root.GetOrAddTreeAttribute(TiersKey);
    int tierCount = Enum.GetValues<FoodPreferenceTier>().Length;
    foreach (CollectibleObject collectible in world.Collectibles.Where(collectible => collectible.NutritionProps != null))
    {
      string code = FoodPreferenceUtility.NormalizeFoodCode(collectible.Code.ToShortString());
      if (!tiers.HasAttribute(code))
      {
        tiers.SetInt(code, world.Rand.Next(tierCount));
      }
    }

    player.Entity.WatchedAttributes.MarkPathDirty(PreferencesRootKey);
  }

  /// <summary>
  /// Drops the cravings that have expired, then, while fewer than the most at once are active,
  /// starts one for a food of the player's tiers that has a food group and is not craved yet,
  /// drawn from the world's random.
  /// </summary>
  public void UpdateCravings(IPlayer player, IWorldAccessor world)
  {
    ITreeAttribute tiers = GetTree(player, TiersKey);
    if (tiers is null)
    {
      return;
    }

    ITreeAttribute cravings = player.Entity.WatchedAttributes.GetTreeAttribute(PreferencesRootKey).GetOrAddTreeAttribute(CravingsKey);
    double totalHours = world.Calendar.TotalHours;
    string[] expired = cravings.Where(pair => cravings.GetDouble(pair.Key) <= totalHours).Select(pair => pair.Key).ToArray();
    foreach (string code in expired)
    {
      cravings.RemoveAttribute(code);
    }

    List<string> candidates = tiers
      .Select(pair => pair.Key)
      .Where(code => !cravings.HasAttribute(code) && FoodPreferenceUtility.ResolveCollectible(world, code) is { } collectible && TryGetCravingGroup(collectible, out _))
      .ToList();
    bool started = false;
    while (cravings.Count < settings.MaxActiveCravings && candidates.Count > 0)
    {
      int index = world.Rand.Next(candidates.Count);
      cravings.SetDouble(candidates[index], totalHours + settings.CravingDurationHours);
      candidates.RemoveAt(index);
      started = true;
    }

    if (started || expired.Length > 0)
    {
      player.Entity.WatchedAttributes.MarkPathDirty(PreferencesRootKey);
    }
  }

  /// <summary>
  /// Counts what was eaten toward the acquired taste of each Disliked or Hated ingredient (the stack
  /// itself where it holds none): its satiety, up to the cap of a window that opens at the first
  /// bite after the last one has run out. At the threshold the food moves up a tier and its progress
  /// starts over.
  /// </summary>
  public void RecordEaten(IPlayer player, ItemStack stack, IWorldAccessor world)
  {
    ITreeAttribute tiers = GetTree(player, TiersKey);
    if (!settings.AcquiredTasteEnabled || tiers is null || stack is null)
    {
      return;
    }

    List<ItemStack> ingredients = FoodPreferenceUtility.HasIngredients(stack) ? FoodPreferenceUtility.ReadIngredients(stack, world) : [stack];
    ITreeAttribute acquiredTaste = player.Entity.WatchedAttributes.GetTreeAttribute(PreferencesRootKey).GetOrAddTreeAttribute(AcquiredTasteKey);
    double totalHours = world.Calendar.TotalHours;
    bool changed = false;
    foreach (ItemStack ingredient in ingredients)
    {
      string code = FoodPreferenceUtility.IngredientCode(ingredient);
      if (code is null || !tiers.HasAttribute(code) || !CanGainAcquiredTaste((FoodPreferenceTier)tiers.GetInt(code)))
      {
        continue;
      }

      // A pie's crust names its bread, whose satiety counts where the crust has none of its own.
      float satiety = (ingredient.Collectible.NutritionProps ?? FoodPreferenceUtility.ResolveCollectible(world, code)?.NutritionProps)?.Satiety ?? 0;
      ITreeAttribute progress = acquiredTaste.GetOrAddTreeAttribute(code);
      if (!progress.HasAttribute(WindowStartKey) || totalHours >= progress.GetDouble(WindowStartKey) + settings.AcquiredTasteWindowHours)
      {
        progress.SetDouble(WindowStartKey, totalHours);
        progress.SetFloat(WindowProgressKey, 0);
      }

      float gain = Math.Max(0, Math.Min(satiety, settings.AcquiredTasteWindowCap - progress.GetFloat(WindowProgressKey)));
      progress.SetFloat(WindowProgressKey, progress.GetFloat(WindowProgressKey) + gain);
      progress.SetFloat(ProgressKey, progress.GetFloat(ProgressKey) + gain);
      if (progress.GetFloat(ProgressKey) >= settings.AcquiredTasteThreshold)
      {
        tiers.SetInt(code, tiers.GetInt(code) - 1);
        acquiredTaste.RemoveAttribute(code);
      }

      changed = true;
    }

    if (changed)
    {
      player.Entity.WatchedAttributes.MarkPathDirty(PreferencesRootKey);
    }
  }

  /// <summary>
  /// The player's foods that resolve in this world, sorted by name.
  /// </summary>
  public List<FoodPreferenceListEntry> GetListEntries(IPlayer player, IWorldAccessor world)
  {
    List<FoodPreferenceListEntry> entries = new();
    foreach ((string code, IAttribute value) in GetTree(player, TiersKey) ?? Enumerable.Empty<KeyValuePair<string, IAttribute>>())
    {
      if (FoodPreferenceUtility.ResolveCollectible(world, code) is { } collectible && value is IntAttribute tier)
      {
        ItemStack stack = new(collectible);
        entries.Add(new FoodPreferenceListEntry(stack, stack.GetName(), code, (FoodPreferenceTier)tier.value));
      }
    }

    return entries.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToList();
  }

  /// <summary>
  /// The cravings that expire after the calendar's current hour, soonest first.
  /// </summary>
  public IReadOnlyList<FoodCravingEntry> GetActiveCravings(IPlayer player, IWorldAccessor world)
  {
    List<FoodCravingEntry> cravings = new();
    double totalHours = world.Calendar.TotalHours;
    foreach ((string code, IAttribute value) in GetTree(player, CravingsKey) ?? Enumerable.Empty<KeyValuePair<string, IAttribute>>())
    {
      if (
        value is DoubleAttribute expiry
        && expiry.value > totalHours
        && FoodPreferenceUtility.ResolveCollectible(world, code) is { } collectible
        && TryGetCravingGroup(collectible, out FoodCravingGroup group)
      )
      {
        ItemStack stack = new(collectible);
        cravings.Add(new FoodCravingEntry(stack, stack.GetName(), group, expiry.value));
      }
    }

    return cravings.OrderBy(craving => craving.ExpiresTotalHours).ToList();
  }

  /// <summary>
  /// Inactive where the food has no progress or its tier cannot gain any. The window's progress
  /// counts only while the window is open, and the refresh time is what is left of it.
  /// </summary>
  public AcquiredTasteProgressInfo GetAcquiredTasteProgressInfo(IPlayer player, string code, FoodPreferenceTier tier)
  {
    ITreeAttribute progress = GetTree(player, AcquiredTasteKey)?.GetTreeAttribute(code);
    if (progress is null || !CanGainAcquiredTaste(tier))
    {
      return default;
    }

    double windowRemaining = Math.Max(0, progress.GetDouble(WindowStartKey) + settings.AcquiredTasteWindowHours - player.Entity.World.Calendar.TotalHours);
    return new AcquiredTasteProgressInfo(
      true,
      progress.GetFloat(ProgressKey),
      settings.AcquiredTasteThreshold,
      windowRemaining > 0 ? progress.GetFloat(WindowProgressKey) : 0,
      settings.AcquiredTasteWindowCap,
      settings.AcquiredTasteWindowHours,
      (float)windowRemaining
    );
  }

  private static ITreeAttribute GetTree(IPlayer player, string key) =>
    player?.Entity?.WatchedAttributes.GetTreeAttribute(PreferencesRootKey)?.GetTreeAttribute(key);

  private static bool TryGetCravingGroup(CollectibleObject collectible, out FoodCravingGroup group)
  {
    group = default;
    return collectible.NutritionProps is { } nutrition && Enum.TryParse(nutrition.FoodCategory.ToString(), out group);
  }
}
