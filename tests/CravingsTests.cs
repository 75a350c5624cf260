/*
 * Checks cravings as the server's tick starts them. They show on tab 5 with their group and
 * remaining time, are replaced after they expire, and never exceed the configured maximum.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.Host;
using Xunit;

namespace FoodPreferences;

public class CravingsTests
{
  [Fact]
  public void CravingsStartOverTimeShowOnTheirTabAndLeaveItOnceExpired()
  {
    Host host = TestHost.Start();
    host.Join();
    host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode);
    host.ClickTab(5);
    Assert.Contains("No cravings right now.", host.RenderFrame());

    host.AdvanceHours(1);
    host.AdvanceHours(10);
    string frame = host.RenderFrame();
    // Started on the 1-hour tick, each craving has 38 of its 48 hours left at hour 11.
    string[] shown = Regex.Matches(frame, @"\] (.+)\nGroup: (Fruit|Vegetable|Grain|Protein|Dairy)\nExpires in: 1d 14h").Select(match => match.Groups[1].Value).ToArray();
    Assert.Equal(2, shown.Length);
    Assert.Contains("*Cravings (2)", frame);

    host.AdvanceHours(100);
    frame = host.RenderFrame();
    Assert.DoesNotContain("1d 14h", frame);
    // By hour 111 both have expired, and the tick has replaced them with fresh 48-hour cravings.
    Assert.Equal(2, Regex.Matches(frame, "Expires in: 2d 0h").Count);
  }

  [Fact]
  public void UpdateStartsNoneWithoutFoodsAndNeverMoreThanTheMostAtOnce()
  {
    Host empty = TestHost.Start(beforeStart: host => host.World.Collectibles.Clear());
    empty.Join();
    empty.AdvanceHours(1);
    Assert.Equal(0, FoodPreferenceRulesTests.Tree(empty, "cravings").Count);

    Host host = TestHost.Start("{ \"MaxActiveCravings\": 3, \"CravingDurationHours\": 5 }");
    host.Join();
    for (int hour = 0; hour < 12; hour++)
    {
      host.AdvanceHours(2);
      Assert.Equal(3, FoodPreferenceRulesTests.Tree(host, "cravings").Count);
    }
  }
}
