using System;
using System.IO;
using Vintagestory.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoodPreferences;

/// <summary>
/// Starts the mod on the host as the example does, with the example's items and a fresh ModConfig
/// folder that may hold a settings file.
/// </summary>
internal static class TestHost
{
  public static Host Start(string? settingsJson = null, Action<Host>? beforeStart = null)
  {
    string modConfigFolder = Directory.CreateTempSubdirectory("foodpreferences").FullName;
    if (settingsJson != null)
    {
      File.WriteAllText(Path.Combine(modConfigFolder, FoodPreferenceSettings.FileName), settingsJson);
    }

    Host host = new(modConfigFolder);
    host.LoadItems(Path.Combine(AppContext.BaseDirectory, "items.json"));
    Host.LoadLang(AppContext.BaseDirectory);
    beforeStart?.Invoke(host);
    host.StartMod<FoodPreferencesModSystem>();
    return host;
  }
}
