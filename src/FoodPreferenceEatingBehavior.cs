using Vintagestory.API.Common;

namespace FoodPreferences;

/// <summary>
/// Attached on the server to every food, meal and pie: hands each finished bite to the service.
/// </summary>
public sealed class FoodPreferenceEatingBehavior : CollectibleBehavior
{
  /// <summary>
  /// The seconds of holding that the game takes to eat a food.
  /// </summary>
  private const float EatingSeconds = 0.95f;

  private readonly FoodPreferenceService service;

  public FoodPreferenceEatingBehavior(CollectibleObject collectible, FoodPreferenceService service)
    : base(collectible)
  {
    this.service = service;
  }

  public override void OnHeldInteractStop(
    float secondsUsed,
    ItemSlot slot,
    EntityAgent byEntity,
    BlockSelection blockSel,
    EntitySelection entitySel,
    ref EnumHandling handling
  )
  {
    if (secondsUsed >= EatingSeconds && FoodPreferenceUtility.PlayerFromEntity(byEntity) is { } player)
    {
      service.RecordEaten(player, slot.Itemstack, byEntity.World);
    }
  }
}
