/*
 * Drives the food preferences window end to end on a started host and checks the text of each
 * rendered frame. AddManyFoods runs before the mod starts and adds thirty foods, so the tier
 * counts grow and the list can scroll. Entries pulls the list lines out of a frame.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.Host;
using Xunit;

namespace FoodPreferences;

public class FoodPreferencesWindowTests
{
  [Fact]
  public void HotkeyOpensTheWindowOnTierTabsThatClickSearchScrollAndClose()
  {
    Host host = TestHost.Start(beforeStart: AddManyFoods);
    host.Join();
    Assert.True(host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode));

    string frame = host.RenderFrame();
    string[] tabs = Regex.Match(frame, "tabs: (.*)").Groups[1].Value.Split(" | ");
    // The tab name is the text before its first space, so a count suffix such as "(12)" is
    // ignored.
    Assert.Equal(new[] { "*Favorites", "Liked", "Neutral", "Disliked", "Hated", "Cravings" }, tabs.Select(tab => tab[..tab.IndexOf(' ')]));
    // The five tier counts must add up to the thirty added foods plus eleven others.
    Assert.Equal(11 + 30, tabs.Take(5).Sum(tab => int.Parse(Regex.Match(tab, @"\((\d+)\)").Groups[1].Value)));
    Assert.Equal("Cravings (0)", tabs[5]);

    host.ClickTab(3);
    string[] disliked = Entries(host.RenderFrame());
    Assert.NotEmpty(disliked);
    Assert.All(disliked, entry => Assert.EndsWith(" - Disliked (-15%)", entry));

    host.Type("CARROT");
    Assert.Matches(@"^\[Carrot\] Carrot - \w+ \([+-]?\d+%\)$", Assert.Single(Entries(host.RenderFrame())));
    host.Type("no such food");
    Assert.Equal(new[] { "No foods here." }, Entries(host.RenderFrame()));

    host.Type("extra-food");
    // An oversized scroll must clamp at -250, and a small upward scroll must clamp at 0.
    host.Scroll(100000);
    Assert.Contains("top: -250", host.RenderFrame());
    host.Scroll(-5);
    Assert.Contains("top: 0", host.RenderFrame());

    Assert.True(host.CloseByTitleBar());
    Assert.Empty(host.RenderFrame());
    // Pressing the hotkey twice opens and then closes the window, so no GUI is left open.
    host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode);
    host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode);
    Assert.Empty(host.Client.OpenedGuis);
  }

  /// <summary>
  /// Keeps the non-empty lines after the first line that starts with "top:". A frame without such a
  /// line yields no entries.
  /// </summary>
  internal static string[] Entries(string frame) => frame.Split('\n').SkipWhile(line => !line.StartsWith("top:")).Skip(1).Where(line => line.Length > 0).ToArray();

  private static void AddManyFoods(Host host)
  {
    for (int index = 0; index < 30; index++)
    {
      host.World.Collectibles.Add(new Item { Code = new AssetLocation("extra-food-" + index), NutritionProps = new FoodNutritionProperties() });
    }
  }
}
