// A stand-in for the game API's common types, written from the mod's calls.
using System;
using System.Collections.Generic;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

/// <summary>
/// Only the members the mod calls exist, and EnumAppSide lacks the game's Universal value.
/// </summary>
public enum EnumAppSide
{
  Server,
  Client,
}

public enum EnumHandling
{
  PassThrough,
}

/// <summary>
/// The game's enum also has Unknown and NoNutrition, which map to no FoodCravingGroup, while here
/// every category does.
/// </summary>
public enum EnumFoodCategory
{
  Fruit,
  Vegetable,
  Protein,
  Grain,
  Dairy,
}

/// <summary>
/// "domain:path", with "game" as the domain when none is given.
/// </summary>
public class AssetLocation
{
  public AssetLocation(string code)
  {
    int separatorIndex = code.IndexOf(':');
    Domain = separatorIndex >= 0 ? code.Substring(0, separatorIndex) : "game";
    Path = code.Substring(separatorIndex + 1);
  }

  public string Domain { get; }
  public string Path { get; }
  public bool Valid => Domain.Length > 0 && Path.Length > 0 && !Path.Contains(':');

  public static AssetLocation CreateOrNull(string code) => string.IsNullOrWhiteSpace(code) ? null : new AssetLocation(code);

  public string ToShortString() => Domain == "game" ? Path : ToString();

  public override string ToString() => Domain + ":" + Path;

  public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();

  public override int GetHashCode() => ToString().GetHashCode();
}

public class FoodNutritionProperties
{
  public EnumFoodCategory FoodCategory;
  public float Satiety;
}

public class CollectibleObject
{
  public AssetLocation Code;
  public JsonObject Attributes;
  public FoodNutritionProperties NutritionProps;
  public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

  /// <summary>
  /// Runs every behavior in turn and nothing more, while the game's version stops at a behavior
  /// that asks it to and eats the food itself.
  /// </summary>
  public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
  {
    EnumHandling handling = EnumHandling.PassThrough;
    foreach (CollectibleBehavior behavior in CollectibleBehaviors)
    {
      behavior.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref handling);
    }
  }
}

public class Item : CollectibleObject { }

public class Block : CollectibleObject { }

public abstract class CollectibleBehavior
{
  protected CollectibleBehavior(CollectibleObject collObj)
  {
    this.collObj = collObj;
  }

  protected CollectibleObject collObj;

  public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
}

public class ItemStack
{
  public ItemStack(CollectibleObject collectible, int stackSize = 1)
  {
    Collectible = collectible;
    StackSize = stackSize;
  }

  public CollectibleObject Collectible { get; private set; }
  public int StackSize;
  public ITreeAttribute Attributes = new TreeAttribute();
  public JsonObject ItemAttributes => Collectible?.Attributes;

  /// <summary>
  /// Looks the collectible up again by its code in the given world; false when it has none there.
  /// </summary>
  public bool ResolveBlockOrItem(IWorldAccessor world)
  {
    Collectible = Collectible == null ? null : world.GetItem(Collectible.Code) ?? world.GetBlock(Collectible.Code) as CollectibleObject;
    return Collectible != null;
  }

  public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes?.Clone() };

  /// <summary>
  /// Reads a lang key alone, so "game:apple" gives game:item-apple, while the game asks the
  /// collectible, which can name a stack by its contents.
  /// </summary>
  public string GetName() => Lang.Get($"{Collectible.Code.Domain}:{(Collectible is Block ? "block" : "item")}-{Collectible.Code.Path}");
}

public class ItemSlot
{
  public ItemStack Itemstack;
}

public class BlockSelection { }

public class EntitySelection { }

public class Entity
{
  public IWorldAccessor World;
  public SyncedTreeAttribute WatchedAttributes = new();
}

public class EntityAgent : Entity { }

public class EntityPlayer : EntityAgent
{
  public IPlayer Player { get; set; }
}

public interface IPlayer
{
  EntityPlayer Entity { get; }
}

public interface IGameCalendar
{
  double TotalHours { get; }
  float HoursPerDay { get; }
}

public interface IWorldAccessor
{
  IList<CollectibleObject> Collectibles { get; }
  IGameCalendar Calendar { get; }
  Random Rand { get; }
  IPlayer[] AllOnlinePlayers { get; }
  Item GetItem(AssetLocation code);
  Block GetBlock(AssetLocation code);
}

public interface ILogger
{
  void Notification(string format, params object[] args);
}

public interface ICoreAPI
{
  EnumAppSide Side { get; }
  IWorldAccessor World { get; }
  ILogger Logger { get; }
  T LoadModConfig<T>(string filename);
  void StoreModConfig<T>(T jsonSerializeableData, string filename);
}

public abstract class ModSystem
{
  public virtual void Start(ICoreAPI api) { }

  public virtual void AssetsFinalize(ICoreAPI api) { }

  public virtual void StartServerSide(ICoreServerAPI api) { }

  public virtual void StartClientSide(ICoreClientAPI api) { }
}
