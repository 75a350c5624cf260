// A stand-in for the game's content classes that the mod reads: containers, meals and pie parts.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent;

public enum EnumPiePartType
{
  Crust,
}

public class InPieProperties
{
  public EnumPiePartType PartType;
}

public class BlockContainer : Block
{
  /// <summary>
  /// The stacks stored in the stack's "contents" tree, resolved against the world.
  /// </summary>
  public virtual ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
  {
    ITreeAttribute contents = itemstack.Attributes?.GetTreeAttribute("contents");
    return contents == null
      ? []
      : contents.Select(pair => (pair.Value as ItemstackAttribute)?.value)
        .Where(stack => stack != null && stack.ResolveBlockOrItem(world))
        .ToArray();
  }
}

public class BlockMeal : BlockContainer { }
