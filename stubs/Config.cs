// A stand-in for the game API's translations: entries loaded from lang files, looked up by key.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Vintagestory.API.Config;

public static class Lang
{
  private static readonly Dictionary<string, string> Entries = new();

  /// <summary>
  /// Reads a lang file of one domain; its keys are stored as "domain:key".
  /// </summary>
  public static void LoadFile(string domain, string path)
  {
    foreach ((string key, string value) in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)))
    {
      Set(domain + ":" + key, value);
    }
  }

  public static void Set(string key, string value) => Entries[key] = value;

  /// <summary>
  /// A key with no domain is looked up in "game"; an unknown key is returned as it is.
  /// </summary>
  public static string Get(string key, params object[] args)
  {
    string fullKey = key.Contains(':') ? key : "game:" + key;
    return Entries.TryGetValue(fullKey, out string value) ? string.Format(value, args) : key;
  }
}
