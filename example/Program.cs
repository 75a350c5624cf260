using System;
using System.IO;
using System.Linq;
using FoodPreferences;
using Vintagestory.Host;

// Plays the game's part for the mod: loads the item types (example/items.json, or the file named as
// the first argument) and the mod's lang file, starts the mod on a server side and a client side
// that share one world, then reads commands from standard input and prints each open window.
Host host = new(Path.Combine(Environment.CurrentDirectory, "ModConfig"));
host.LoadItems(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "items.json"));
Host.LoadLang(AppContext.BaseDirectory);
host.StartMod<FoodPreferencesModSystem>();

string? line;
while ((line = Console.ReadLine()) != null)
{
  string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
  if (words.Length == 0)
  {
    continue;
  }

  string argument = line.Trim().Substring(words[0].Length).Trim();
  bool done = words[0] switch
  {
    "join" => Run(host.Join),
    "key" => host.World.Player != null && host.Client.PressHotKey(FoodPreferencesModSystem.HotKeyCode),
    "tab" => int.TryParse(argument, out int tab) && tab >= 0 && host.ClickTab(tab),
    "search" => host.Type(argument),
    "scroll" => float.TryParse(argument, out float offset) && host.Scroll(offset),
    "close" => host.CloseByTitleBar(),
    "eat" => host.World.Player != null && words.Length > 1 && host.Eat(words[1], words.Skip(2).ToArray()),
    "hours" => double.TryParse(argument, out double hours) && Run(() => host.AdvanceHours(hours)),
    _ => false,
  };
  Console.WriteLine(done ? $"> {line.Trim()}" : $"> {line.Trim()}: unknown command or code, or nothing to do it on");
  Console.Write(host.RenderFrame());
}

static bool Run(Action action)
{
  action();
  return true;
}
