/*
 * Checks acquired taste through the host as a player would. Eating a Disliked or Hated food adds
 * to its progress in the "acquiredtaste" tree, each 24-hour window adds at most 200, meal
 * ingredients and pie crusts count too, and the dialog shows the progress until the food reaches
 * Neutral.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Datastructures;
using Vintagestory.Host;
using Xunit;

namespace FoodPreferences;

public class AcquiredTasteTests
{
  [Fact]
  public void EatingADislikedFoodShowsItsProgressAndMovesItUpToNeutral()
  {
    Host host = TestHost.Start();
    host.Join();
    host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode);
    host.ClickTab(3);
    // Tab 3 lists Disliked foods; the first icon, rendered as [name], picks the food, and its code
    // is found by that display name.
    string name = Regex.Match(host.RenderFrame(), @"\[(.+?)\]").Groups[1].Value;
    string code = host.World.Collectibles.First(collectible => new Vintagestory.API.Common.ItemStack(collectible).GetName() == name).Code.Path;

    host.Eat(code);
    host.Eat("meal-stew", code);
    string frame = host.RenderFrame();
    Assert.Matches(@$"{name} - Disliked \(-15%\)\nAcquired Taste: \d+ / 600 saturation\nWindow cap: \d+ / 200 this 24h period\nWindow refreshes in: 24h 0m", frame);

    // Each 24-hour step opens a new window worth at most 200, so reaching 600 needs at least three
    // windows; four days of three bites move the food to Neutral.
    for (int day = 0; day < 4; day++)
    {
      host.Eat(code);
      host.Eat(code);
      host.Eat(code);
      host.AdvanceHours(24);
    }

    host.ClickTab(2);
    Assert.Contains($"[{name}] {name} - Neutral (0%)", host.RenderFrame());
  }

  [Fact]
  public void ProgressIsCappedByWindowAndCountsMealIngredientsAndPieCrustsAsBread()
  {
    Host host = StartWithTiers(null, ("vegetable-onion", FoodPreferenceTier.Disliked), ("vegetable-carrot", FoodPreferenceTier.Hated), ("bread-spelt-perfect", FoodPreferenceTier.Disliked));
    host.Eat("vegetable-onion");
    host.Eat("vegetable-onion");
    host.Eat("vegetable-onion");
    // Three onions would give 240, but the window caps them at 200, and 23 hours later the same
    // window still takes no more.
    Assert.Equal((200f, 200f), Progress(host, "vegetable-onion"));
    host.AdvanceHours(23);
    host.Eat("vegetable-onion");
    Assert.Equal((200f, 200f), Progress(host, "vegetable-onion"));
    host.AdvanceHours(1);
    host.Eat("vegetable-onion");
    // At hour 24 a new window opens, so one onion adds 80: 280 in total, 80 in the window.
    Assert.Equal((280f, 80f), Progress(host, "vegetable-onion"));

    host.Eat("meal-stew", "vegetable-carrot", "vegetable-carrot");
    Assert.Equal((200f, 200f), Progress(host, "vegetable-carrot"));
    // The pie's spelt dough crust counts as progress toward the perfect spelt bread.
    host.Eat("pie-perfect", "dough-spelt");
    Assert.Equal((110f, 110f), Progress(host, "bread-spelt-perfect"));
  }

  [Fact]
  public void NothingIsCountedWithTheSettingOffOrForALikedFood()
  {
    Host off = StartWithTiers("{ \"AcquiredTasteEnabled\": false }", ("vegetable-onion", FoodPreferenceTier.Disliked));
    off.Eat("vegetable-onion");
    Host liked = StartWithTiers(null, ("vegetable-onion", FoodPreferenceTier.Liked));
    liked.Eat("vegetable-onion");
    Assert.Equal(0, FoodPreferenceRulesTests.Tree(off, "acquiredtaste").Count + FoodPreferenceRulesTests.Tree(liked, "acquiredtaste").Count);
  }

  /// <summary>
  /// Overwrites the tiers drawn at join, keyed by normalized code as the mod stores them.
  /// </summary>
  private static Host StartWithTiers(string? settingsJson, params (string Code, FoodPreferenceTier Tier)[] tiers)
  {
    Host host = TestHost.Start(settingsJson);
    host.Join();
    foreach ((string code, FoodPreferenceTier tier) in tiers)
    {
      FoodPreferenceRulesTests.Tree(host, "tiers").SetInt(FoodPreferenceUtility.NormalizeFoodCode(code), (int)tier);
    }

    return host;
  }

  private static (float Progress, float WindowProgress) Progress(Host host, string code)
  {
    ITreeAttribute progress = FoodPreferenceRulesTests.Tree(host, "acquiredtaste").GetTreeAttribute(FoodPreferenceUtility.NormalizeFoodCode(code));
    return (progress.GetFloat("progress"), progress.GetFloat("windowprogress"));
  }
}
