// A stand-in for the game itself, the host that loads the mod: one world shared by a server side and
// a client side, one player, the server's events and the client's hotkeys and dialogs. The example
// and the tests drive the mod through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host;

public sealed class HostCalendar : IGameCalendar
{
  public double TotalHours { get; set; }
  public float HoursPerDay { get; set; } = 24;
}

public sealed class HostPlayer : IClientPlayer, IServerPlayer
{
  public EntityPlayer Entity { get; } = new();
}

public sealed class HostWorld : IClientWorldAccessor
{
  public HostWorld(int seed)
  {
    Rand = new Random(seed);
  }

  public IList<CollectibleObject> Collectibles { get; } = new List<CollectibleObject>();
  public HostCalendar Calendar { get; } = new();
  IGameCalendar IWorldAccessor.Calendar => Calendar;
  public Random Rand { get; }
  public HostPlayer Player { get; set; }
  IClientPlayer IClientWorldAccessor.Player => Player;
  public IPlayer[] AllOnlinePlayers => Player == null ? [] : [Player];

  public Item GetItem(AssetLocation code) => Collectibles.OfType<Item>().FirstOrDefault(item => item.Code.Equals(code));

  public Block GetBlock(AssetLocation code) => Collectibles.OfType<Block>().FirstOrDefault(block => block.Code.Equals(code));
}

public class HostApi : ICoreAPI, ILogger
{
  private readonly string modConfigFolder;

  public HostApi(EnumAppSide side, HostWorld world, string modConfigFolder)
  {
    Side = side;
    World = world;
    this.modConfigFolder = modConfigFolder;
  }

  public EnumAppSide Side { get; }
  public HostWorld World { get; }
  IWorldAccessor ICoreAPI.World => World;
  public ILogger Logger => this;

  public void Notification(string format, params object[] args) => Console.Error.WriteLine(format, args);

  public T LoadModConfig<T>(string filename)
  {
    string path = Path.Combine(modConfigFolder, filename);
    return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
  }

  public void StoreModConfig<T>(T jsonSerializeableData, string filename)
  {
    Directory.CreateDirectory(modConfigFolder);
    File.WriteAllText(Path.Combine(modConfigFolder, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
  }
}

public sealed class HostServerApi : HostApi, ICoreServerAPI, IServerEventAPI
{
  public HostServerApi(HostWorld world, string modConfigFolder)
    : base(EnumAppSide.Server, world, modConfigFolder) { }

  public List<Action<float>> TickListeners { get; } = new();
  public IServerEventAPI Event => this;

  public event PlayerDelegate PlayerNowPlaying;

  public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
  {
    TickListeners.Add(onGameTick);
    return TickListeners.Count;
  }

  public void JoinPlayer(HostPlayer player) => PlayerNowPlaying?.Invoke(player);
}

public sealed class HostClientApi : HostApi, ICoreClientAPI, IGuiAPI, IInputAPI
{
  private readonly Dictionary<string, ActionConsumable<KeyCombination>> hotKeyHandlers = new();

  public HostClientApi(HostWorld world, string modConfigFolder)
    : base(EnumAppSide.Client, world, modConfigFolder) { }

  IClientWorldAccessor ICoreClientAPI.World => World;
  public IGuiAPI Gui => this;
  public IInputAPI Input => this;
  public List<GuiDialog> OpenedGuis { get; } = new();

  public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(this);

  public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type) => hotKeyHandlers.TryAdd(hotkeyCode, _ => false);

  public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => hotKeyHandlers[hotkeyCode] = handler;

  /// <summary>
  /// Presses a registered hotkey; false when there is none under that code.
  /// </summary>
  public bool PressHotKey(string hotkeyCode) => hotKeyHandlers.TryGetValue(hotkeyCode, out var handler) && handler(new KeyCombination());
}

/// <summary>
/// The whole host: loads item types and lang files, starts a mod system on both sides, joins the
/// player and drives the open dialog as a player would.
/// </summary>
public sealed class Host
{
  private sealed record ItemType(string Code, string Name, string Class, EnumFoodCategory? FoodCategory, float Satiety, JObject Attributes);

  public Host(string modConfigFolder, int seed = 7)
  {
    World = new HostWorld(seed);
    Server = new HostServerApi(World, modConfigFolder);
    Client = new HostClientApi(World, modConfigFolder);
  }

  public HostWorld World { get; }
  public HostServerApi Server { get; }
  public HostClientApi Client { get; }
  private GuiComposer OpenComposer => Client.OpenedGuis.LastOrDefault()?.SingleComposer;

  /// <summary>
  /// Reads item types from a JSON array: code, name, class ("BlockMeal" for a meal block, else an
  /// item), food category, satiety and attributes.
  /// </summary>
  public void LoadItems(string path)
  {
    foreach (ItemType type in JsonConvert.DeserializeObject<ItemType[]>(File.ReadAllText(path)))
    {
      CollectibleObject collectible = type.Class == nameof(BlockMeal) ? new BlockMeal() : new Item();
      collectible.Code = new AssetLocation(type.Code);
      collectible.Attributes = type.Attributes == null ? null : new JsonObject(type.Attributes);
      if (type.FoodCategory is { } category)
      {
        collectible.NutritionProps = new FoodNutritionProperties { FoodCategory = category, Satiety = type.Satiety };
      }

      World.Collectibles.Add(collectible);
      Lang.Set($"{collectible.Code.Domain}:{(collectible is Block ? "block" : "item")}-{collectible.Code.Path}", type.Name);
    }
  }

  /// <summary>
  /// Loads every assets/DOMAIN/lang/en.json below a mod's folder.
  /// </summary>
  public static void LoadLang(string modFolder)
  {
    foreach (string domainFolder in Directory.GetDirectories(Path.Combine(modFolder, "assets")))
    {
      string langFile = Path.Combine(domainFolder, "lang", "en.json");
      if (File.Exists(langFile))
      {
        Lang.LoadFile(Path.GetFileName(domainFolder), langFile);
      }
    }
  }

  public void StartMod<T>() where T : ModSystem, new()
  {
    foreach (HostApi api in new HostApi[] { Server, Client })
    {
      T modSystem = new();
      modSystem.Start(api);
      modSystem.AssetsFinalize(api);
      if (api is HostServerApi server)
      {
        modSystem.StartServerSide(server);
      }
      else
      {
        modSystem.StartClientSide(Client);
      }
    }
  }

  public void Join()
  {
    World.Player = new HostPlayer();
    World.Player.Entity.World = World;
    World.Player.Entity.Player = World.Player;
    Server.JoinPlayer(World.Player);
  }

  public void AdvanceHours(double hours)
  {
    World.Calendar.TotalHours += hours;
    foreach (Action<float> listener in Server.TickListeners.ToArray())
    {
      listener((float)(hours * 3600));
    }
  }

  /// <summary>
  /// Eats one stack of the code, holding the ingredient codes as its contents, as the game does
  /// when the player lets go after eating; false when a code is unknown.
  /// </summary>
  public bool Eat(string code, params string[] ingredientCodes)
  {
    CollectibleObject collectible = FindCollectible(code);
    CollectibleObject[] ingredients = ingredientCodes.Select(FindCollectible).ToArray();
    if (collectible == null || ingredients.Contains(null))
    {
      return false;
    }

    ItemStack stack = new(collectible);
    if (ingredients.Length > 0)
    {
      ITreeAttribute contents = stack.Attributes.GetOrAddTreeAttribute("contents");
      for (int index = 0; index < ingredients.Length; index++)
      {
        contents[index.ToString()] = new ItemstackAttribute(new ItemStack(ingredients[index]));
      }
    }

    collectible.OnHeldInteractStop(1, new ItemSlot { Itemstack = stack }, World.Player.Entity, null, null);
    return true;
  }

  public bool ClickTab(int index) => Drive<GuiElementHorizontalTabs>(tabs => tabs.SetValue(index));

  public bool Type(string text) => Drive<GuiElementTextInput>(input => input.SetValue(text));

  public bool Scroll(float offset) => Drive<GuiElementScrollbar>(scrollbar => scrollbar.ScrollTo(offset));

  public bool CloseByTitleBar()
  {
    if (OpenComposer?.OnTitleBarClose is not { } close)
    {
      return false;
    }

    close();
    return true;
  }

  /// <summary>
  /// Renders one frame of each open dialog and tells what it shows: the title, the tab names (the
  /// active one marked with *), the rich text's top offset, then its components (an item icon as
  /// [its name]).
  /// </summary>
  public string RenderFrame()
  {
    StringBuilder frame = new();
    foreach (GuiDialog dialog in Client.OpenedGuis.ToArray())
    {
      dialog.OnRenderGUI(1 / 60f);
      GuiComposer composer = dialog.SingleComposer;
      frame.AppendLine($"== {composer.Title} ==");
      GuiElementHorizontalTabs tabs = composer.Elements.OfType<GuiElementHorizontalTabs>().First();
      frame.AppendLine("tabs: " + string.Join(" | ", tabs.Tabs.Select((tab, index) => (index == tabs.ActiveElement ? "*" : "") + tab.Name)));
      GuiElementRichtext richtext = composer.Elements.OfType<GuiElementRichtext>().First();
      frame.AppendLine($"top: {richtext.Bounds.fixedY}");
      foreach (RichTextComponentBase component in richtext.Components)
      {
        frame.Append(component is ItemstackTextComponent icon ? $"[{icon.Itemstack.GetName()}] " : ((RichTextComponent)component).DisplayText);
      }

      if (frame[^1] != '\n')
      {
        frame.AppendLine();
      }
    }

    return frame.ToString();
  }

  private CollectibleObject FindCollectible(string code) => World.Collectibles.FirstOrDefault(collectible => collectible.Code.Equals(new AssetLocation(code)));

  private bool Drive<T>(Action<T> action) where T : GuiElement
  {
    if (OpenComposer?.Elements.OfType<T>().FirstOrDefault() is not { } element)
    {
      return false;
    }

    action(element);
    return true;
  }
}
