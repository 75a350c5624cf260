using System;
using System.Globalization;

namespace FoodPreferences;

public static class FoodPreferenceFormatting
{
  /// <summary>
  /// A fraction as a signed percent: 0.15 gives "+15%", -0.3 gives "-30%", 0 gives "0%".
  /// </summary>
  public static string FormatPercent(float value) =>
    (value > 0 ? "+" : string.Empty) + (value * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

  public static string FormatSatiety(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

  /// <summary>
  /// Game hours as whole hours and minutes: 1.5 gives "1h 30m".
  /// </summary>
  public static string FormatInGameTimeRemaining(float hours)
  {
    int totalMinutes = (int)Math.Floor(Math.Max(0, hours) * 60);
    return $"{totalMinutes / 60}h {totalMinutes % 60}m";
  }

  /// <summary>
  /// Game hours as whole days and hours of the calendar's day length: 30 at 24 a day gives "1d 6h".
  /// </summary>
  public static string FormatInGameDaysHoursRemaining(float hours, float hoursPerDay)
  {
    int totalHours = (int)Math.Floor(Math.Max(0, hours));
    int wholeHoursPerDay = Math.Max(1, (int)hoursPerDay);
    return $"{totalHours / wholeHoursPerDay}d {totalHours % wholeHoursPerDay}h";
  }
}
