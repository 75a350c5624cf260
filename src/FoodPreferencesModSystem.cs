using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace FoodPreferences;

/// <summary>
/// The mod's start: one service a side, tiers for a player who joins, and on the client the window
/// with its hotkey.
/// </summary>
public sealed class FoodPreferencesModSystem : ModSystem
{
  public const string HotKeyCode = "foodpreferences";

  private FoodPreferenceService service;
  private FoodPreferencesDialog dialog;

  public override void Start(ICoreAPI api)
  {
    service = new FoodPreferenceService(FoodPreferenceSettings.Load(api));
  }

  public override void StartServerSide(ICoreServerAPI api)
  {
    api.Event.PlayerNowPlaying += player => service.AssignTiers(player, api.World);
  }

  public override void StartClientSide(ICoreClientAPI api)
  {
    dialog = new FoodPreferencesDialog(api, service);
    api.Input.RegisterHotKey(HotKeyCode, Lang.Get("foodpreferences:hotkey"), GlKeys.P, HotkeyType.GUIOrOtherControls);
    api.Input.SetHotKeyHandler(HotKeyCode, _ => dialog.IsOpened() ? dialog.TryClose() : dialog.TryOpen());
  }
}
