using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace FoodPreferences;

/// <summary>
/// The mod's start: one service a side; on the server the eating behavior on every food, tiers for
/// a player who joins and a tick that updates cravings; on the client the window with its hotkey.
/// </summary>
public sealed class FoodPreferencesModSystem : ModSystem
{
  public const string HotKeyCode = "foodpreferences";

  private const int CravingsTickMilliseconds = 5000;

  private FoodPreferenceService service;
  private FoodPreferencesDialog dialog;

  public override void Start(ICoreAPI api)
  {
    service = new FoodPreferenceService(FoodPreferenceSettings.Load(api));
  }

  public override void AssetsFinalize(ICoreAPI api)
  {
    if (api.Side != EnumAppSide.Server)
    {
      return;
    }

    foreach (CollectibleObject collectible in api.World.Collectibles.Where(collectible => collectible.NutritionProps != null || collectible is BlockMeal))
    {
      collectible.CollectibleBehaviors = collectible.CollectibleBehaviors.Append(new FoodPreferenceEatingBehavior(collectible, service)).ToArray();
    }
  }

  public override void StartServerSide(ICoreServerAPI api)
  {
    api.Event.PlayerNowPlaying += player => service.AssignTiers(player, api.World);
    api.Event.RegisterGameTickListener(_ => UpdateCravings(api), CravingsTickMilliseconds);
  }

  private void UpdateCravings(ICoreServerAPI api)
  {
    foreach (IPlayer player in api.World.AllOnlinePlayers)
    {
      service.UpdateCravings(player, api.World);
    }
  }

  public override void StartClientSide(ICoreClientAPI api)
  {
    dialog = new FoodPreferencesDialog(api, service);
    api.Input.RegisterHotKey(HotKeyCode, Lang.Get("foodpreferences:hotkey"), GlKeys.P, HotkeyType.GUIOrOtherControls);
    api.Input.SetHotKeyHandler(HotKeyCode, _ => dialog.IsOpened() ? dialog.TryClose() : dialog.TryOpen());
  }
}
