/*
 * Checks the rules outside the dialog: the formatting helpers, the one-time tier draw at join, and
 * the service readers over the player's "tiers", "cravings" and "acquiredtaste" trees.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Host;
using Xunit;

namespace FoodPreferences;

public class FoodPreferenceRulesTests
{
  [Fact]
  public void FormattingSignsPercentsAndSplitsHoursByTheCalendarsDay()
  {
    Assert.Equal(new[] { "+15%", "-30%", "0%" }, new[] { 0.15f, -0.3f, 0f }.Select(FoodPreferenceFormatting.FormatPercent));
    Assert.Equal("12.5", FoodPreferenceFormatting.FormatSatiety(12.5f));
    Assert.Equal("1h 30m", FoodPreferenceFormatting.FormatInGameTimeRemaining(1.5f));
    // 30.5 hours with 24-hour days give 1 day and 6 whole hours; 30 hours with 20-hour days give 1
    // day and 10 hours.
    Assert.Equal("1d 6h", FoodPreferenceFormatting.FormatInGameDaysHoursRemaining(30.5f, 24));
    Assert.Equal("1d 10h", FoodPreferenceFormatting.FormatInGameDaysHoursRemaining(30, 20));
  }

  [Fact]
  public void TiersAreDrawnOnceForEachFoodWithVariantsSharingOneEntryAndSettingsAreStored()
  {
    Host host = TestHost.Start(beforeStart: host => host.World.Collectibles.Add(new Item { Code = new AssetLocation("vegetable-carrot-north"), NutritionProps = new() }));
    host.Join();
    ITreeAttribute tiers = Tree(host, "tiers");
    // The north carrot variant normalizes to vegetable-carrot, so it shares that entry instead of
    // adding one.
    Assert.Equal(11, tiers.Count);
    tiers.SetInt("vegetable-carrot", (int)FoodPreferenceTier.Hated);
    // Joining again keeps the stored Hated tier rather than drawing a new one.
    host.Server.JoinPlayer(host.World.Player);
    Assert.Equal((int)FoodPreferenceTier.Hated, Tree(host, "tiers").GetInt("vegetable-carrot"));
    Assert.NotNull(host.Server.LoadModConfig<FoodPreferenceSettings>(FoodPreferenceSettings.FileName));
  }

  [Fact]
  public void ReadersListResolvedFoodsByNameActiveCravingsAndOpenWindows()
  {
    Host host = TestHost.Start();
    host.Join();
    IPlayer player = host.World.Player;
    FoodPreferenceService service = new(new FoodPreferenceSettings());
    ITreeAttribute tiers = Tree(host, "tiers");
    foreach ((string code, _) in tiers.ToArray())
    {
      tiers.RemoveAttribute(code);
    }

    tiers.SetInt("vegetable-onion", (int)FoodPreferenceTier.Hated);
    tiers.SetInt("no-such-food", (int)FoodPreferenceTier.Liked);
    tiers.SetInt("fruit-cherry", (int)FoodPreferenceTier.Favorite);
    Assert.Equal(new[] { "Cherry:Favorite", "Onion:Hated" }, service.GetListEntries(player, host.World).Select(entry => $"{entry.Name}:{entry.Tier}"));

    host.World.Calendar.TotalHours = 5;
    ITreeAttribute cravings = Tree(host, "cravings");
    // Each value is the hour a craving ends: at hour 5, the onion's 5 counts as expired and only
    // the cherry's 7 is active.
    cravings.SetDouble("vegetable-onion", 5);
    cravings.SetDouble("fruit-cherry", 7);
    FoodCravingEntry craving = Assert.Single(service.GetActiveCravings(player, host.World));
    Assert.Equal(("Cherry", FoodCravingGroup.Fruit), (craving.Name, craving.FoodGroup));

    ITreeAttribute progress = Tree(host, "acquiredtaste").GetOrAddTreeAttribute("vegetable-onion");
    progress.SetFloat("progress", 150);
    progress.SetFloat("windowprogress", 50);
    progress.SetDouble("windowstart", 0);
    AcquiredTasteProgressInfo open = service.GetAcquiredTasteProgressInfo(player, "vegetable-onion", FoodPreferenceTier.Hated);
    // A window started at hour 0 runs 24 hours, so 19 hours remain at hour 5.
    Assert.Equal((true, 150f, 50f, 19f), (open.IsActive, open.Progress, open.WindowProgress, open.WindowRefreshHoursRemaining));
    host.World.Calendar.TotalHours = 30;
    AcquiredTasteProgressInfo closed = service.GetAcquiredTasteProgressInfo(player, "vegetable-onion", FoodPreferenceTier.Hated);
    // At hour 30 the window has passed, so its progress and time read 0 while the total of 150
    // stays.
    Assert.Equal((true, 150f, 0f, 0f), (closed.IsActive, closed.Progress, closed.WindowProgress, closed.WindowRefreshHoursRemaining));
    Assert.False(service.GetAcquiredTasteProgressInfo(player, "vegetable-onion", FoodPreferenceTier.Liked).IsActive);
    // Progress is active only for a Disliked-or-worse tier on a food that has a progress entry.
    Assert.False(service.GetAcquiredTasteProgressInfo(player, "fruit-cherry", FoodPreferenceTier.Hated).IsActive);
  }

  /// <summary>
  /// The root preferences tree must already exist, as it does after join; the sub-tree is added
  /// when missing.
  /// </summary>
  internal static ITreeAttribute Tree(Host host, string key) =>
    host.World.Player.Entity.WatchedAttributes.GetTreeAttribute(FoodPreferenceService.PreferencesRootKey).GetOrAddTreeAttribute(key);
}
