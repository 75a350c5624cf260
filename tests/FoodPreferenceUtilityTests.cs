/*
 * Checks the code helpers on small worlds built by Add. It covers normalization and the add-on
 * alias, ingredient reading from container contents (nested arrays, pie crusts as bread, legacy
 * "ucontents"), reading stacks from attributes, collectible lookup, and the player and text
 * helpers.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace FoodPreferences;

public class FoodPreferenceUtilityTests
{
  /// <summary>
  /// Collectible attributes that mark a pie part as a crust, which ingredient reading turns into
  /// bread.
  /// </summary>
  private const string CrustAttributes = "{\"inPieProperties\":{\"partType\":\"Crust\"}}";

  [Fact]
  public void IngredientCodeTakesItsOverrideBeforeTheCollectibleCode()
  {
    ItemStack stack = new(new Item { Code = new AssetLocation("Fruit-Cherry-North") });
    // Codes are lower-cased and lose a trailing direction variant such as -North.
    Assert.Equal("fruit-cherry", FoodPreferenceUtility.IngredientCode(stack));
    // An override on the stack wins and is normalized the same way.
    stack.Attributes.SetString("foodpreferences:ingredientcodeoverride", "Bread-Spelt-Perfect");
    Assert.Equal("bread-spelt-perfect", FoodPreferenceUtility.IngredientCode(stack));
  }

  /// <summary>
  /// An empty vanilla code marks a code that TryGetArtOfGrowingVanillaPreferenceCode refuses: it
  /// takes only a sized add-on code with a direct alias.
  /// </summary>
  [Theory]
  [InlineData(" Fruit-Cherry-North-East ", "fruit-cherry", "")]
  [InlineData("-north", "-north", "")]
  [InlineData("artofgrowing:vegetable-small-carrot", "game:vegetable-carrot", "game:vegetable-carrot")]
  [InlineData("artofgrowing:pickledlegume-soybean", "game:pickledlegume-soybean", "")]
  [InlineData("artofgrowing:vegetable-pumpkin-large", "game:vegetable-pumpkin", "")]
  [InlineData("artofgrowing:seeds-rye-huge", "grain-rye", "")]
  [InlineData("aogbreedingaddon:seeds-soybean", "legume-soybean", "")]
  [InlineData("artofgrowing:seeds-pumpkin", "game:vegetable-pumpkin", "")]
  [InlineData("game:pickledvegetable-carrot-huge", "game:pickledvegetable-carrot-huge", "")]
  public void NormalizeFoodCodeMapsAddOnCodesToTheBaseGame(string code, string normalized, string vanilla)
  {
    // Input is trimmed, lower-cased and stripped of direction suffixes, though a bare -north
    // stays; artofgrowing codes lose size words, seeds map to their food, and a size word in a
    // game code stays.
    Assert.Equal(normalized, FoodPreferenceUtility.NormalizeFoodCode(code));
    Assert.Equal(vanilla != "", FoodPreferenceUtility.TryGetArtOfGrowingVanillaPreferenceCode(code, out string vanillaCode));
    Assert.Equal(vanilla, vanillaCode);
  }

  [Fact]
  public void ReadIngredientsTakesAContainersContentsButNotItselfOrSoftPieDough()
  {
    HostWorld world = new(1);
    ItemStack meal = Add<BlockMeal>(world, "meal-stew");
    Assert.False(FoodPreferenceUtility.HasIngredients(meal));
    // The contents hold a cherry, the meal itself and soft pie dough; only the cherry is read
    // back.
    Fill(meal.Attributes, "contents", Add<Item>(world, "fruit-cherry"), meal, Add<Item>(world, "expandedfoods:pie-soft-dough"));
    Assert.True(FoodPreferenceUtility.HasIngredients(meal));
    Assert.Equal(new[] { "fruit-cherry" }, Codes(meal, world));
  }

  /// <summary>
  /// The crust is read as the bread of the pie's bake level ("bakeLevel", else the pie's code),
  /// nearest state first, or as the first candidate when the world has no such bread.
  /// </summary>
  [Theory]
  [InlineData(false, "pie-perfect", 0, "bread-spelt-partbaked bread-spelt-perfect", "bread-spelt-perfect")]
  [InlineData(false, "pie-perfect", 1, "bread-spelt-perfect bread-spelt-partbaked", "bread-spelt-partbaked")]
  [InlineData(false, "pie-raw", 3, "bread-spelt-partbaked bread-spelt-baked", "bread-spelt-baked")]
  [InlineData(true, "pie-raw", 2, "", "bread-spelt-perfect")]
  public void PieCrustIsReadAsTheBreadOfItsBakeLevel(bool inPieProperties, string pieCode, int bakeLevel, string breads, string crustCode)
  {
    HostWorld world = new(1);
    foreach (string bread in breads.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      Add<Item>(world, bread);
    }

    ItemStack pie = Add<BlockMeal>(world, pieCode);
    pie.Attributes.SetInt("bakeLevel", bakeLevel);
    // Contents may also sit under a pieProperties tree, and both places are read.
    ITreeAttribute holder = inPieProperties ? pie.Attributes.GetOrAddTreeAttribute("pieProperties") : pie.Attributes;
    Fill(holder, "contents", Add<Item>(world, "dough-spelt", CrustAttributes), Add<Item>(world, "fruit-cherry"));
    Assert.True(FoodPreferenceUtility.HasIngredients(pie));
    // In the second case, bake level 1 gives partbaked though perfect was added first; the crust
    // keeps its place ahead of the filling.
    Assert.Equal(new[] { crustCode, "fruit-cherry" }, Codes(pie, world));
  }

  /// <summary>
  /// An array entry that is no stack is followed into its contents, and those into theirs;
  /// "ucontents" stays unread once "contents" gives something.
  /// </summary>
  [Fact]
  public void ReadIngredientsFollowsContentsArraysIntoNestedContainers()
  {
    HostWorld world = new(1);
    ItemStack stack = Add<Item>(world, "bowl-meal");
    Add<Item>(world, "grain-rye");
    TreeAttribute grain = new();
    grain.SetString("code", "grain-rye");
    TreeAttribute nested = new();
    // The nested entry has no code, so it is followed: its contents tree holds a further contents
    // tree with the cheese, two levels down.
    Fill(nested.GetOrAddTreeAttribute("contents"), "contents", Add<Item>(world, "cheese-cheddar"));
    stack.Attributes["contents"] = new TreeArrayAttribute(new[] { grain, nested });
    Fill(stack.Attributes, "ucontents", Add<Item>(world, "fish-cooked"));
    Assert.Equal(new[] { "grain-rye", "cheese-cheddar" }, Codes(stack, world));
  }

  /// <summary>
  /// "contents" holding only soft pie dough give nothing, so the legacy "ucontents" is read.
  /// </summary>
  [Fact]
  public void LegacyContentsAreReadWhenContentsGiveNothing()
  {
    HostWorld world = new(1);
    ItemStack dough = Add<Item>(world, "expandedfoods:pie-soft-dough");
    ItemStack stack = Add<Item>(world, "bowl-meal");
    Fill(stack.Attributes, "ucontents", Add<Item>(world, "fish-cooked"));
    Assert.True(FoodPreferenceUtility.HasIngredients(stack));
    // The contents tree itself carries a code, so it is read as one stack, the soft dough, which
    // is dropped.
    stack.Attributes.GetOrAddTreeAttribute("contents").SetString("code", "expandedfoods:pie-soft-dough");
    Assert.Equal(new[] { "fish-cooked" }, Codes(stack, world));
    // Soft dough yields nothing even when its own contents hold the bowl with fish.
    Fill(dough.Attributes, "contents", stack);
    Assert.Empty(FoodPreferenceUtility.ReadIngredients(dough, world));
  }

  [Fact]
  public void ToItemstackReadsAStackAttributeACodeAndANestedItemstack()
  {
    HostWorld world = new(1);
    ItemStack cherry = Add<Item>(world, "fruit-cherry");
    Assert.Same(cherry, new ItemstackAttribute(cherry).ToItemstack(world));
    TreeAttribute tree = new();
    tree.SetString("code", "Fruit-Cherry-North");
    tree.SetInt("stacksize", 4);
    TreeAttribute wrapper = new();
    wrapper["itemstack"] = tree;
    // The wrapper has no code, so its "itemstack" tree is read, and the mixed-case variant code
    // still resolves to the cherry.
    ItemStack read = wrapper.ToItemstack(world);
    Assert.Equal((cherry.Collectible, 4), (read.Collectible, read.StackSize));
    tree.SetInt("quantity", 0);
    // A quantity entry overrides stacksize, and its 0 ends as a size of 1.
    Assert.Equal(1, tree.ToItemstack(world).StackSize);
  }

  [Fact]
  public void ResolveCollectibleTakesAnItemBeforeABlockThenTheSmallestNormalizedCode()
  {
    HostWorld world = new(1);
    Add<Block>(world, "salt");
    ItemStack salt = Add<Item>(world, "salt");
    Add<Item>(world, "fruit-cherry-west");
    ItemStack east = Add<Item>(world, "fruit-cherry-east");
    Add<Item>(world, "fruit-cherry-north");
    // An item and a block share "salt"; the padded, upper-case lookup finds the item.
    Assert.Same(salt.Collectible, FoodPreferenceUtility.ResolveCollectible(world, " SALT "));
    // Of the west, east and north variants, east is chosen as the one that sorts first.
    Assert.Same(east.Collectible, FoodPreferenceUtility.ResolveCollectible(world, "fruit-cherry"));
    Assert.Null(FoodPreferenceUtility.ResolveCollectible(world, "fruit-plum"));
  }

  [Fact]
  public void PlayerFromEntityAndAppendColoredLine()
  {
    HostPlayer player = new();
    player.Entity.Player = player;
    Assert.Same(player, FoodPreferenceUtility.PlayerFromEntity(player.Entity));
    Assert.Null(FoodPreferenceUtility.PlayerFromEntity(new EntityAgent()));
    StringBuilder text = new();
    FoodPreferenceUtility.AppendColoredLine(text, "Carrot", "#ff0000");
    Assert.Equal("<font color=\"#ff0000\">Carrot</font>" + Environment.NewLine, text.ToString());
  }

  /// <summary>
  /// Registers a collectible of type T, with attributes parsed from JSON when given, and returns a
  /// new stack of it.
  /// </summary>
  private static ItemStack Add<T>(HostWorld world, string code, string attributes = null) where T : CollectibleObject, new()
  {
    T collectible = new() { Code = new AssetLocation(code), Attributes = attributes == null ? null : new JsonObject(JObject.Parse(attributes)) };
    world.Collectibles.Add(collectible);
    return new ItemStack(collectible);
  }

  /// <summary>
  /// Stores the stacks under the key's tree, creating it if missing, keyed "0", "1" and so on in
  /// order.
  /// </summary>
  private static void Fill(ITreeAttribute holder, string key, params ItemStack[] stacks)
  {
    ITreeAttribute contents = holder.GetOrAddTreeAttribute(key);
    for (int index = 0; index < stacks.Length; index++)
    {
      contents[index.ToString()] = new ItemstackAttribute(stacks[index]);
    }
  }

  /// <summary>
  /// Reads a stack's ingredients and maps each one to its ingredient code, the form the assertions
  /// compare.
  /// </summary>
  private static string[] Codes(ItemStack stack, HostWorld world) =>
    FoodPreferenceUtility.ReadIngredients(stack, world).Select(FoodPreferenceUtility.IngredientCode).ToArray();
}
