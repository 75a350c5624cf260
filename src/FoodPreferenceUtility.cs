/*
 * Turns item stacks into normalized ingredient codes and the collectibles behind them.
 * NormalizeFoodCode lowercases codes, maps ArtOfGrowing size and seed variants onto vanilla food
 * codes and strips direction suffixes. ResolveCollectible turns such a code back into a
 * collectible through a cache held per world. ReadIngredients gathers a meal's parts from
 * container contents, pie properties or "contents"/"ucontents" attribute trees, walking nested
 * trees through ToItemstack under a depth limit, a count cap and a per-read visited set. It also
 * replaces pie crusts with clones that carry a bread code chosen from the pie's bake state, and
 * IngredientCode prefers that carried code over the stack's own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace FoodPreferences
{
    public static class FoodPreferenceUtility
    {
        /// <summary>
        /// Compares by reference identity and ignores any Equals override the element type may
        /// have, so the visited sets in IngredientReadContext record each attribute or stack object
        /// once even when two distinct objects hold equal data. RuntimeHelpers.GetHashCode supplies
        /// the matching identity hash.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        private const string ContentsAttributeKey = "contents";
        private const string PiePropertiesAttributeKey = "pieProperties";
        private const string PiePartPropertiesAttributeKey = "inPieProperties";
        private const string PieBakeLevelAttributeKey = "bakeLevel";
        private const string PieRawStateCode = "raw";
        private const string PiePartBakedStateCode = "partbaked";
        private const string PiePerfectStateCode = "perfect";
        private const string PieCharredStateCode = "charred";
        private const string IngredientCodeOverrideAttributeKey = "foodpreferences:ingredientcodeoverride";
        private const string LegacyContentsAttributeKey = "ucontents";
        /// <summary>
        /// Depth limit for walking nested attribute trees. ReadIngredients starts at depth 1, each
        /// step into a container key or "itemstack" entry adds one, and anything past 8 is not
        /// read.
        /// </summary>
        private const int MaxIngredientReadDepth = 8;
        /// <summary>
        /// Cap on entries in one ingredient list: every reader stops adding once the list holds 64.
        /// CanCloneStackAttributes reuses it as a size limit for copied attribute trees.
        /// </summary>
        private const int MaxIngredientCount = 64;

        /// <summary>
        /// Holds one resolution cache per world object, looked up by reference. The weak table lets
        /// a cache go away together with its world, and a new world starts with an empty cache.
        /// </summary>
        private static readonly ConditionalWeakTable<IWorldAccessor, CollectibleResolutionCache> ResolutionCaches =
            new ConditionalWeakTable<IWorldAccessor, CollectibleResolutionCache>();
        /// <summary>
        /// Checked in this order against the end of a path, with one removal per pass until none
        /// matches. "foo-north-east" loses "-east" and then "-north" to give "foo". "foo-northeast"
        /// does not end in "-east", since the hyphen is required, so the "-northeast" entry removes
        /// it whole.
        /// </summary>
        private static readonly string[] VariantSuffixes =
        {
            "north",
            "south",
            "east",
            "west",
            "northeast",
            "northwest",
            "southeast",
            "southwest"
        };
        /// <summary>
        /// Tried in array order by TryStripArtOfGrowingSizeToken. The first token present decides
        /// the result and later tokens are not checked, so a path with two size tokens keeps the
        /// one that comes later in this array.
        /// </summary>
        private static readonly string[] ArtOfGrowingSizeTokens =
        {
            "wild",
            "small",
            "medium",
            "decent",
            "large",
            "hefty",
            "huge",
            "gigantic"
        };
        /// <summary>
        /// The empty domain lets unqualified codes be treated too. It and "game" are accepted only
        /// for crop food paths.
        /// </summary>
        private static readonly HashSet<string> ArtOfGrowingDomains = new HashSet<string>(StringComparer.Ordinal)
        {
            string.Empty,
            "artofgrowing",
            "aogbreedingaddon",
            "aogbreedingaddonpatch",
            "game"
        };
        /// <summary>
        /// Seed types whose "seeds-" path maps to an unqualified "grain-" path in
        /// NormalizeArtOfGrowingCode.
        /// </summary>
        private static readonly HashSet<string> ArtOfGrowingVanillaGrainTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "flax",
            "spelt",
            "rice",
            "rye",
            "sunflower",
            "amaranth"
        };
        /// <summary>
        /// Seed types mapped to an unqualified "legume-" path in the same way.
        /// </summary>
        private static readonly HashSet<string> ArtOfGrowingVanillaLegumeTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "soybean",
            "peanut"
        };
        /// <summary>
        /// Keys are paths after the size token is stripped, and a hit replaces both domain and path
        /// with the "game:" value. These are the only codes TryGetArtOfGrowingVanillaPreferenceCode
        /// reports.
        /// </summary>
        private static readonly Dictionary<string, string> ArtOfGrowingFoodAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["vegetable-carrot"] = "game:vegetable-carrot",
            ["vegetable-cabbage"] = "game:vegetable-cabbage",
            ["vegetable-onion"] = "game:vegetable-onion",
            ["vegetable-parsnip"] = "game:vegetable-parsnip",
            ["vegetable-turnip"] = "game:vegetable-turnip",
            ["pickledvegetable-carrot"] = "game:pickledvegetable-carrot",
            ["pickledvegetable-cabbage"] = "game:pickledvegetable-cabbage",
            ["pickledvegetable-onion"] = "game:pickledvegetable-onion",
            ["pickledvegetable-parsnip"] = "game:pickledvegetable-parsnip",
            ["pickledvegetable-turnip"] = "game:pickledvegetable-turnip",
            ["pickledlegume-soybean"] = "game:pickledlegume-soybean"
        };

        /// <summary>
        /// Remembers, for one read, the attribute and stack objects already entered. Each Try
        /// method returns false on a second visit, which stops a tree that contains itself, or a
        /// stack listed twice, from being read again. ReadIngredients and the public ToItemstack
        /// each make a new one per call, so nothing carries over between reads.
        /// </summary>
        private sealed class IngredientReadContext
        {
            private readonly HashSet<IAttribute> visitedAttributes = new HashSet<IAttribute>(ReferenceComparer<IAttribute>.Instance);
            private readonly HashSet<ItemStack> visitedStacks = new HashSet<ItemStack>(ReferenceComparer<ItemStack>.Instance);

            public bool TryVisitAttribute(IAttribute attribute)
            {
                return visitedAttributes.Add(attribute);
            }

            public bool TryVisitStack(ItemStack stack)
            {
                return visitedStacks.Add(stack);
            }
        }

        /// <summary>
        /// Maps a normalized code to its collectible, including null for codes that resolved to
        /// nothing, so repeated misses skip the full collectible scan. Access is guarded by locking
        /// the cache object.
        /// </summary>
        private sealed class CollectibleResolutionCache
        {
            public readonly Dictionary<string, CollectibleObject> CollectiblesByNormalizedCode = new Dictionary<string, CollectibleObject>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null for null input and for any entity that is not an EntityPlayer.
        /// </summary>
        public static IPlayer PlayerFromEntity(EntityAgent entity)
        {
            return (entity as EntityPlayer)?.Player;
        }

        /// <summary>
        /// The override attribute wins over the stack's own code; RemapPieCrustPreferenceCodes sets
        /// it on cloned pie crusts so that a crust reports its bread code. Both paths go through
        /// NormalizeFoodCode, and the result is null when the stack, collectible or code is
        /// missing.
        /// </summary>
        public static string IngredientCode(ItemStack stack)
        {
            string overrideCode = stack?.Attributes?.GetString(IngredientCodeOverrideAttributeKey);
            if (!string.IsNullOrWhiteSpace(overrideCode)) return NormalizeFoodCode(overrideCode);

            string code = stack?.Collectible?.Code?.ToShortString();
            return code == null ? null : NormalizeFoodCode(code);
        }

        /// <summary>
        /// Trims and lowercases, maps Art of Growing codes, then strips direction suffixes. An
        /// unqualified code stays unqualified unless it maps to a "game:" crop code. Null or blank
        /// input is returned as is.
        /// </summary>
        public static string NormalizeFoodCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return code;

            // Everything before the first colon is the domain. With no colon the domain is empty
            // and the whole string is the path.
            string normalizedCode = code.Trim().ToLowerInvariant();
            int separatorIndex = normalizedCode.IndexOf(':');
            string domain = separatorIndex >= 0 ? normalizedCode.Substring(0, separatorIndex) : string.Empty;
            string path = separatorIndex >= 0 ? normalizedCode.Substring(separatorIndex + 1) : normalizedCode;

            // Only size-tagged aliased codes take this branch.
            // "artofgrowing:vegetable-carrot-large" strips "-large", hits the "vegetable-carrot"
            // alias and becomes domain "game", path "vegetable-carrot". Everything else goes
            // through NormalizeArtOfGrowingCode.
            if (TryGetArtOfGrowingVanillaPreferenceCode(domain, path, out string artOfGrowingVanillaCode))
            {
                int vanillaSeparatorIndex = artOfGrowingVanillaCode.IndexOf(':');
                domain = vanillaSeparatorIndex >= 0 ? artOfGrowingVanillaCode.Substring(0, vanillaSeparatorIndex) : string.Empty;
                path = vanillaSeparatorIndex >= 0
                    ? artOfGrowingVanillaCode.Substring(vanillaSeparatorIndex + 1)
                    : artOfGrowingVanillaCode;
            }
            else
            {
                (domain, path) = NormalizeArtOfGrowingCode(domain, path);
            }

            // Repeats until a full pass removes nothing, so stacked suffixes are all removed.
            bool removedVariant = true;
            while (removedVariant)
            {
                removedVariant = false;
                foreach (string variant in VariantSuffixes)
                {
                    string suffix = "-" + variant;
                    if (!path.EndsWith(suffix, StringComparison.Ordinal)) continue;

                    path = path.Substring(0, path.Length - suffix.Length);
                    removedVariant = true;
                    break;
                }
            }

            // Stripping can empty the path, as with "game:-north". In that case the trimmed,
            // lowercased input is returned without any mapping.
            if (string.IsNullOrWhiteSpace(path)) return normalizedCode;

            // An empty domain yields a bare path, so unqualified input stays unqualified unless a
            // mapping set a domain.
            return string.IsNullOrWhiteSpace(domain) ? path : domain + ":" + path;
        }

        /// <summary>
        /// Returns the pair unchanged when the domain is not in ArtOfGrowingDomains or the path is
        /// blank. Otherwise it strips one size token and then tries, in order, the alias table, a
        /// move of any other "vegetable-" path to "game", and the seed mappings. Unlike
        /// TryGetArtOfGrowingVanillaPreferenceCode, it applies aliases even without a size token,
        /// so bare "vegetable-carrot" becomes "game:vegetable-carrot".
        /// </summary>
        private static (string Domain, string Path) NormalizeArtOfGrowingCode(string domain, string path)
        {
            if (!ArtOfGrowingDomains.Contains(domain) || string.IsNullOrWhiteSpace(path)) return (domain, path);
            // Vanilla codes, "game" or unqualified, are only rewritten when they are crop food
            // paths, so unrelated game items ending in "-small" or "-large" keep their codes.
            if ((domain.Length == 0 || string.Equals(domain, "game", StringComparison.Ordinal)) && !IsArtOfGrowingFoodPath(path)) return (domain, path);

            path = StripArtOfGrowingSizeToken(path);

            if (ArtOfGrowingFoodAliases.TryGetValue(path, out var alias))
            {
                int aliasSeparatorIndex = alias.IndexOf(':');
                return aliasSeparatorIndex < 0
                    ? (domain, alias)
                    : (alias.Substring(0, aliasSeparatorIndex), alias.Substring(aliasSeparatorIndex + 1));
            }

            // Vegetables without an alias still move to the game domain, so
            // "artofgrowing:vegetable-pumpkin-huge" becomes "game:vegetable-pumpkin".
            if (path.StartsWith("vegetable-", StringComparison.Ordinal)) return ("game", path);

            // Seeds map to the matching vanilla food. "seeds-rye-huge" becomes "seeds-rye" and
            // then "grain-rye", unqualified like the vanilla grain's own short code. Seed types not
            // listed here keep their own domain and path.
            if (path.StartsWith("seeds-", StringComparison.Ordinal))
            {
                string seedType = path.Substring("seeds-".Length);
                if (ArtOfGrowingVanillaGrainTypes.Contains(seedType)) return (string.Empty, "grain-" + seedType);
                if (ArtOfGrowingVanillaLegumeTypes.Contains(seedType)) return (string.Empty, "legume-" + seedType);
                // Pumpkin seeds map to the game vegetable rather than to a grain or legume.
                if (string.Equals(seedType, "pumpkin", StringComparison.Ordinal)) return ("game", "vegetable-pumpkin");
            }

            // Other paths keep their domain but lose the size token, so
            // "artofgrowing:grain-spelt-huge" becomes "artofgrowing:grain-spelt".
            return (domain, path);
        }

        /// <summary>
        /// Public form that takes a full code, trims and lowercases it, splits it at the first
        /// colon and defers to the private overload. vanillaCode is empty whenever it returns
        /// false.
        /// </summary>
        public static bool TryGetArtOfGrowingVanillaPreferenceCode(string code, out string vanillaCode)
        {
            vanillaCode = string.Empty;
            if (string.IsNullOrWhiteSpace(code)) return false;

            string normalizedCode = code.Trim().ToLowerInvariant();
            int separatorIndex = normalizedCode.IndexOf(':');
            string domain = separatorIndex >= 0 ? normalizedCode.Substring(0, separatorIndex) : string.Empty;
            string path = separatorIndex >= 0 ? normalizedCode.Substring(separatorIndex + 1) : normalizedCode;
            return TryGetArtOfGrowingVanillaPreferenceCode(domain, path, out vanillaCode);
        }

        /// <summary>
        /// Succeeds only when a size token was actually removed and the remaining path is an alias
        /// key. "vegetable-carrot-wild" gives "game:vegetable-carrot", while plain
        /// "vegetable-carrot" or "seeds-rye-huge" give false.
        /// </summary>
        private static bool TryGetArtOfGrowingVanillaPreferenceCode(string domain, string path, out string vanillaCode)
        {
            vanillaCode = string.Empty;
            if (!ArtOfGrowingDomains.Contains(domain) || string.IsNullOrWhiteSpace(path)) return false;
            if ((domain.Length == 0 || string.Equals(domain, "game", StringComparison.Ordinal)) && !IsArtOfGrowingFoodPath(path)) return false;
            if (!TryStripArtOfGrowingSizeToken(path, out string strippedPath)) return false;

            if (!ArtOfGrowingFoodAliases.TryGetValue(strippedPath, out string alias)) return false;

            vanillaCode = alias;
            return true;
        }

        /// <summary>
        /// Prefixes treated as crop food paths. For the "game" and empty domains, only paths with
        /// these prefixes are remapped.
        /// </summary>
        private static bool IsArtOfGrowingFoodPath(string path)
        {
            return path.StartsWith("vegetable-", StringComparison.Ordinal) ||
                   path.StartsWith("seeds-", StringComparison.Ordinal) ||
                   path.StartsWith("grain-", StringComparison.Ordinal) ||
                   path.StartsWith("legume-", StringComparison.Ordinal);
        }

        private static string StripArtOfGrowingSizeToken(string path)
        {
            return TryStripArtOfGrowingSizeToken(path, out string strippedPath) ? strippedPath : path;
        }

        /// <summary>
        /// For each token it first checks for an inner "-size-", which Replace removes everywhere
        /// in the path, and then for a trailing "-size". "vegetable-large-carrot" becomes
        /// "vegetable-carrot" and "seeds-rye-huge" becomes "seeds-rye". A token not bounded by
        /// hyphens, as in "x-smallish", does not match. On false, strippedPath is the input.
        /// </summary>
        private static bool TryStripArtOfGrowingSizeToken(string path, out string strippedPath)
        {
            foreach (string size in ArtOfGrowingSizeTokens)
            {
                string middleToken = "-" + size + "-";
                if (path.Contains(middleToken, StringComparison.Ordinal))
                {
                    strippedPath = path.Replace(middleToken, "-", StringComparison.Ordinal);
                    return true;
                }
                string suffixToken = "-" + size;
                if (path.EndsWith(suffixToken, StringComparison.Ordinal))
                {
                    strippedPath = path.Substring(0, path.Length - suffixToken.Length);
                    return true;
                }
            }
            strippedPath = path;
            return false;
        }

        /// <summary>
        /// Only tests for the presence of "contents", "ucontents" or a "pieProperties" tree with
        /// "contents". Nothing is resolved and container contents are not consulted, so true does
        /// not mean ReadIngredients will return entries.
        /// </summary>
        public static bool HasIngredients(ItemStack stack)
        {
            ITreeAttribute attributes = stack?.Attributes;
            if (attributes == null) return false;

            if (attributes.HasAttribute(ContentsAttributeKey) || attributes.HasAttribute(LegacyContentsAttributeKey)) return true;

            return attributes.GetTreeAttribute(PiePropertiesAttributeKey)?[ContentsAttributeKey] != null;
        }

        /// <summary>
        /// Tries sources in a fixed order and the first that yields entries wins: container
        /// contents, then the pie properties tree, then "contents", and "ucontents" only when
        /// "contents" added nothing. The result is an empty list, never null, for a null stack, the
        /// excluded dough state or no readable contents.
        /// </summary>
        public static List<ItemStack> ReadIngredients(ItemStack stack, IWorldAccessor world)
        {
            List<ItemStack> list = new List<ItemStack>();
            if (stack == null || IsKnownNonFoodDoughContainerState(stack)) return list;

            IngredientReadContext context = new IngredientReadContext();
            // The root stack is marked visited first, so a container whose contents include this
            // same stack object skips it.
            context.TryVisitStack(stack);

            if (TryReadContainerIngredients(stack, world, list, context))
            {
                // A pie read through its container contents gets the same crust remapping that
                // TryReadPieIngredients applies on the attribute path.
                if (IsPieStack(stack))
                {
                    RemapPieCrustPreferenceCodes(stack, world, list);
                }
                return list;
            }

            ITreeAttribute attributes = stack.Attributes;
            // Marking the root tree visited here means a nested reference back to it is ignored.
            if (attributes == null || !context.TryVisitAttribute(attributes)) return list;

            if (TryReadPieIngredients(stack, attributes, world, list, context)) return list;

            if (!TryReadAttributeIngredients(attributes[ContentsAttributeKey], world, list, context, depth: 1))
            {
                TryReadAttributeIngredients(attributes[LegacyContentsAttributeKey], world, list, context, depth: 1);
            }

            return list;
        }

        /// <summary>
        /// True when the code's domain is the one tested below and its path contains "pie", "soft"
        /// and "dough" anywhere, in any order. ReadIngredients returns nothing for such stacks,
        /// AddIngredient drops them, and the ItemstackAttribute branch of ToItemstack returns null
        /// for them.
        /// </summary>
        public static bool IsKnownNonFoodDoughContainerState(ItemStack stack)
        {
            var code = stack?.Collectible?.Code;
            if (code == null) return false;

            string path = code.Path;
            return string.Equals(code.Domain, "expandedfoods", StringComparison.Ordinal) &&
                   !string.IsNullOrWhiteSpace(path) &&
                   path.Contains("pie", StringComparison.Ordinal) &&
                   path.Contains("soft", StringComparison.Ordinal) &&
                   path.Contains("dough", StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies only to BlockContainer collectibles. It returns false when the container has no
        /// contents or when none of them survived the visited, dough and count filters, which lets
        /// ReadIngredients fall back to reading attributes.
        /// </summary>
        private static bool TryReadContainerIngredients(ItemStack stack, IWorldAccessor world, List<ItemStack> list, IngredientReadContext context)
        {
            if (!(stack.Collectible is BlockContainer container)) return false;

            ItemStack[] contents = container.GetContents(world, stack);
            if (contents == null || contents.Length == 0) return false;

            foreach (ItemStack content in contents)
            {
                if (content == null || !context.TryVisitStack(content)) continue;
                AddIngredient(list, content);
                if (list.Count >= MaxIngredientCount) break;
            }

            return list.Count > 0;
        }

        /// <summary>
        /// Reads into a separate list so that only the pie's own parts are crust-remapped before
        /// being appended. The "pieProperties" tree is marked visited first. False means nothing
        /// was read, and ReadIngredients then moves on to the "contents" keys.
        /// </summary>
        private static bool TryReadPieIngredients(ItemStack pieStack, ITreeAttribute attributes, IWorldAccessor world, List<ItemStack> list, IngredientReadContext context)
        {
            ITreeAttribute pieProperties = attributes.GetTreeAttribute(PiePropertiesAttributeKey);
            if (pieProperties == null || !context.TryVisitAttribute(pieProperties)) return false;

            List<ItemStack> pieIngredients = new List<ItemStack>();
            if (!TryReadAttributeIngredients(pieProperties[ContentsAttributeKey], world, pieIngredients, context, depth: 1)) return false;

            RemapPieCrustPreferenceCodes(pieStack, world, pieIngredients);
            list.AddRange(pieIngredients);
            return pieIngredients.Count > 0;
        }

        /// <summary>
        /// Reads the bake state once for the whole pie. Each crust entry is replaced in the list by
        /// a clone on which the override code is set. Non-crust entries, and crusts for which a
        /// blank code comes back, stay as they are.
        /// </summary>
        private static void RemapPieCrustPreferenceCodes(ItemStack pieStack, IWorldAccessor world, List<ItemStack> pieIngredients)
        {
            string pieBakeState = GetPieBakeState(pieStack);
            for (int i = 0; i < pieIngredients.Count; i++)
            {
                ItemStack ingredient = pieIngredients[i];
                if (!IsPieCrustIngredient(ingredient)) continue;

                string resolvedBreadCode = ResolvePieCrustBreadCode(world, ingredient, pieBakeState);
                if (string.IsNullOrWhiteSpace(resolvedBreadCode)) continue;

                ItemStack remappedIngredient = ingredient.Clone();
                // A clone may have no attribute tree, so one is created to hold the override.
                if (remappedIngredient.Attributes == null) remappedIngredient.Attributes = new TreeAttribute();
                remappedIngredient.Attributes.SetString(IngredientCodeOverrideAttributeKey, resolvedBreadCode);
                pieIngredients[i] = remappedIngredient;
            }
        }

        /// <summary>
        /// Recognizes a pie by a runtime type name containing "GameContent.BlockPie", or failing
        /// that by a code path starting with "pie-".
        /// </summary>
        private static bool IsPieStack(ItemStack stack)
        {
            var collectible = stack?.Collectible;
            if (collectible == null) return false;

            string collectibleType = collectible.GetType().FullName;
            if (!string.IsNullOrWhiteSpace(collectibleType) &&
                collectibleType.Contains("GameContent.BlockPie", StringComparison.Ordinal))
            {
                return true;
            }

            string path = collectible.Code?.Path;
            return !string.IsNullOrWhiteSpace(path) && path.StartsWith("pie-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the "inPieProperties" entry from the item's type attributes. Only a declared part
        /// type of Crust counts, and a missing entry means the ingredient is not a crust.
        /// </summary>
        private static bool IsPieCrustIngredient(ItemStack ingredient)
        {
            JsonObject partProperties = ingredient?.ItemAttributes?[PiePartPropertiesAttributeKey];
            InPieProperties pieProperties = partProperties?.AsObject<InPieProperties>(null);
            return pieProperties?.PartType == EnumPiePartType.Crust;
        }

        /// <summary>
        /// Walks the candidates in order and returns the first that resolves to a loaded
        /// collectible. If none resolves, the first candidate is still returned, so the crust gets
        /// a bread-style code whenever any candidate exists. A blank crust code comes back as is.
        /// </summary>
        private static string ResolvePieCrustBreadCode(IWorldAccessor world, ItemStack crustIngredient, string pieBakeState)
        {
            string crustCode = NormalizeFoodCode(crustIngredient.Collectible?.Code?.ToShortString() ?? string.Empty);
            if (string.IsNullOrWhiteSpace(crustCode)) return crustCode;

            string fallbackBreadCode = string.Empty;
            foreach (string candidateCode in GetPieCrustBreadCodeCandidates(crustCode, pieBakeState))
            {
                if (string.IsNullOrWhiteSpace(fallbackBreadCode))
                {
                    fallbackBreadCode = candidateCode;
                }

                if (ResolveCollectible(world, candidateCode) != null)
                {
                    return candidateCode;
                }
            }

            return fallbackBreadCode;
        }

        /// <summary>
        /// Crosses each bread path (outer loop) with each bake state (inner loop), keeps the
        /// crust's domain when it had one and drops repeats. For crust "dough-spelt" in a perfect
        /// pie, the first candidates are "bread-spelt-perfect", "bread-spelt-baked" and
        /// "bread-spelt-partbaked".
        /// </summary>
        private static IEnumerable<string> GetPieCrustBreadCodeCandidates(string crustCode, string pieBakeState)
        {
            int separatorIndex = crustCode.IndexOf(':');
            string domain = separatorIndex >= 0 ? crustCode.Substring(0, separatorIndex) : string.Empty;
            string path = separatorIndex >= 0 ? crustCode.Substring(separatorIndex + 1) : crustCode;
            if (string.IsNullOrWhiteSpace(path)) yield break;

            IEnumerable<string> stateCandidates = GetBreadStateCandidatesForPieState(pieBakeState);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string breadPath in GetBreadPathCandidates(path))
            {
                foreach (string state in stateCandidates)
                {
                    string statePath = WithBreadState(breadPath, state);
                    if (string.IsNullOrWhiteSpace(statePath)) continue;

                    string candidateCode = separatorIndex >= 0
                        ? domain + ":" + statePath
                        : statePath;
                    if (!seen.Add(candidateCode)) continue;

                    yield return candidateCode;
                }
            }
        }

        /// <summary>
        /// Builds the paths in insertion order without repeats. A path containing "dough" tries
        /// four replacements, and one that does not match returns the path unchanged. A path
        /// without "bread" also gets "bread-" prefixed and "-bread" appended. "dough-spelt" yields
        /// "bread-spelt", "dough-spelt", "bread-dough-spelt" and "dough-spelt-bread".
        /// </summary>
        private static IEnumerable<string> GetBreadPathCandidates(string crustPath)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> candidates = new List<string>();

            void AddCandidate(string candidate)
            {
                if (string.IsNullOrWhiteSpace(candidate)) return;
                if (seen.Add(candidate)) candidates.Add(candidate);
            }

            if (crustPath.Contains("dough", StringComparison.Ordinal))
            {
                AddCandidate(crustPath.Replace("dough-", "bread-", StringComparison.Ordinal));
                AddCandidate(crustPath.Replace("-dough-", "-bread-", StringComparison.Ordinal));
                AddCandidate(crustPath.Replace("-dough", "-bread", StringComparison.Ordinal));
                AddCandidate(crustPath.Replace("dough", "bread", StringComparison.Ordinal));
            }
            else
            {
                AddCandidate(crustPath);
            }

            if (!crustPath.Contains("bread", StringComparison.Ordinal))
            {
                AddCandidate("bread-" + crustPath);
                AddCandidate(crustPath + "-bread");
            }

            foreach (string candidate in candidates)
            {
                yield return candidate;
            }
        }

        /// <summary>
        /// Removes at most one known state suffix, the first match in EnumerateBreadStates order,
        /// and appends the requested state, so "bread-spelt-raw" with "perfect" gives
        /// "bread-spelt-perfect". A blank path or state returns the path unchanged.
        /// </summary>
        private static string WithBreadState(string breadPath, string state)
        {
            if (string.IsNullOrWhiteSpace(breadPath) || string.IsNullOrWhiteSpace(state)) return breadPath;
            string statelessPath = breadPath;
            foreach (string knownState in EnumerateBreadStates())
            {
                string stateSuffix = "-" + knownState;
                if (!statelessPath.EndsWith(stateSuffix, StringComparison.Ordinal)) continue;

                statelessPath = statelessPath.Substring(0, statelessPath.Length - stateSuffix.Length);
                break;
            }

            return statelessPath + "-" + state;
        }

        /// <summary>
        /// Orders bread states by how close they are to the pie's state. Charred pies try charred
        /// and burnt first, and perfect pies try perfect and baked first. Raw, partbaked and any
        /// other value start with partbaked.
        /// </summary>
        private static IEnumerable<string> GetBreadStateCandidatesForPieState(string pieBakeState)
        {
            if (string.Equals(pieBakeState, PieCharredStateCode, StringComparison.Ordinal))
            {
                yield return PieCharredStateCode;
                yield return "burnt";
                yield return PiePerfectStateCode;
                yield return "baked";
                yield return PiePartBakedStateCode;
                yield break;
            }

            if (string.Equals(pieBakeState, PiePerfectStateCode, StringComparison.Ordinal))
            {
                yield return PiePerfectStateCode;
                yield return "baked";
                yield return PiePartBakedStateCode;
                yield return PieCharredStateCode;
                yield return "burnt";
                yield break;
            }

            yield return PiePartBakedStateCode;
            yield return PiePerfectStateCode;
            yield return "baked";
            yield return PieCharredStateCode;
            yield return "burnt";
        }

        /// <summary>
        /// Lists every state suffix that WithBreadState recognizes and removes.
        /// </summary>
        private static IEnumerable<string> EnumerateBreadStates()
        {
            yield return PieRawStateCode;
            yield return PiePartBakedStateCode;
            yield return PiePerfectStateCode;
            yield return "baked";
            yield return PieCharredStateCode;
            yield return "burnt";
        }

        /// <summary>
        /// The "bakeLevel" attribute decides when it is set: 3 or more is charred, 2 is perfect and
        /// 1 is partbaked. A missing value (read as -1), 0 or a negative value falls back to
        /// substrings of the code path, checked as charred, perfect, partbaked. With none of those,
        /// the pie counts as raw.
        /// </summary>
        private static string GetPieBakeState(ItemStack pieStack)
        {
            int bakeLevel = pieStack.Attributes?.GetInt(PieBakeLevelAttributeKey, -1) ?? -1;
            if (bakeLevel >= 3) return PieCharredStateCode;
            if (bakeLevel == 2) return PiePerfectStateCode;
            if (bakeLevel == 1) return PiePartBakedStateCode;

            string path = pieStack.Collectible?.Code?.Path;
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (path.Contains(PieCharredStateCode, StringComparison.Ordinal)) return PieCharredStateCode;
                if (path.Contains(PiePerfectStateCode, StringComparison.Ordinal)) return PiePerfectStateCode;
                if (path.Contains(PiePartBakedStateCode, StringComparison.Ordinal)) return PiePartBakedStateCode;
            }

            return PieRawStateCode;
        }

        /// <summary>
        /// Handles three shapes. Each child of a tree array is tried as a stack and, if it is not
        /// one, its container keys are searched one level deeper. Any other attribute is first
        /// tried as a stack itself. A plain tree then has its container keys recursed at depth + 1
        /// and its other values tried as stacks. Returns true only when this call added entries;
        /// null input, depth over 8 or a full list give false.
        /// </summary>
        private static bool TryReadAttributeIngredients(IAttribute attribute, IWorldAccessor world, List<ItemStack> list, IngredientReadContext context, int depth)
        {
            if (attribute == null || depth > MaxIngredientReadDepth || list.Count >= MaxIngredientCount) return false;

            int initialCount = list.Count;
            if (attribute is TreeArrayAttribute treeArray)
            {
                if (!context.TryVisitAttribute(attribute)) return false;

                // A null value array counts as empty.
                foreach (TreeAttribute child in treeArray.value ?? Array.Empty<TreeAttribute>())
                {
                    if (child == null) continue;

                    if (!TryAddAttributeIngredient(child, world, list, context, depth))
                    {
                        TryReadNestedIngredientContainers(child, world, list, context, depth + 1);
                    }

                    if (list.Count >= MaxIngredientCount) break;
                }

                return list.Count > initialCount;
            }

            if (TryAddAttributeIngredient(attribute, world, list, context, depth)) return list.Count > initialCount;

            if (!(attribute is ITreeAttribute tree)) return false;
            // A tree that ToItemstack already marked, because it had an "itemstack" or "code"
            // entry that gave no stack, fails here. Such a tree is therefore not also searched as
            // a plain tree.
            if (!context.TryVisitAttribute(attribute)) return false;

            foreach (var pair in tree)
            {
                if (pair.Value == null) continue;

                if (IsIngredientContainerKey(pair.Key))
                {
                    TryReadAttributeIngredients(pair.Value, world, list, context, depth + 1);
                }
                else
                {
                    TryAddAttributeIngredient(pair.Value, world, list, context, depth);
                }

                if (list.Count >= MaxIngredientCount) break;
            }

            return list.Count > initialCount;
        }

        /// <summary>
        /// Public extension entry point. Every call gets a fresh visited context and starts at
        /// depth 0, so separate calls share no state.
        /// </summary>
        public static ItemStack ToItemstack(this IAttribute attribute, IWorldAccessor world)
        {
            return ToItemstack(attribute, world, new IngredientReadContext(), depth: 0);
        }

        /// <summary>
        /// Reads at depth + 1. Returns true whenever a stack was produced, even if AddIngredient
        /// then dropped it for the cap or the dough state. In a tree array, that true also skips
        /// the nested container search for that child.
        /// </summary>
        private static bool TryAddAttributeIngredient(IAttribute attribute, IWorldAccessor world, List<ItemStack> list, IngredientReadContext context, int depth)
        {
            ItemStack stack = ToItemstack(attribute, world, context, depth + 1);
            if (stack == null) return false;

            AddIngredient(list, stack);
            return true;
        }

        /// <summary>
        /// Entries past the cap and the excluded dough state are dropped without notice.
        /// </summary>
        private static void AddIngredient(List<ItemStack> list, ItemStack ingredient)
        {
            if (list.Count >= MaxIngredientCount || IsKnownNonFoodDoughContainerState(ingredient)) return;

            list.Add(ingredient);
        }

        /// <summary>
        /// Keys whose values are searched for further ingredients rather than read as a single
        /// stack.
        /// </summary>
        private static bool IsIngredientContainerKey(string key)
        {
            return string.Equals(key, ContentsAttributeKey, StringComparison.Ordinal) ||
                   string.Equals(key, LegacyContentsAttributeKey, StringComparison.Ordinal) ||
                   string.Equals(key, PiePropertiesAttributeKey, StringComparison.Ordinal) ||
                   string.Equals(key, "itemstack", StringComparison.Ordinal);
        }

        /// <summary>
        /// Used for tree array children that were not stacks themselves. Only container keys are
        /// followed, at the depth given, stopping when the list is full.
        /// </summary>
        private static void TryReadNestedIngredientContainers(ITreeAttribute tree, IWorldAccessor world, List<ItemStack> list, IngredientReadContext context, int depth)
        {
            if (depth > MaxIngredientReadDepth || list.Count >= MaxIngredientCount) return;

            foreach (var pair in tree)
            {
                if (!IsIngredientContainerKey(pair.Key)) continue;

                TryReadAttributeIngredients(pair.Value, world, list, context, depth);
                if (list.Count >= MaxIngredientCount) return;
            }
        }

        /// <summary>
        /// Accepts three forms: an ItemstackAttribute; a tree with an "itemstack" entry, which is
        /// unwrapped one level deeper; and a tree with a "code" entry, from which a new stack is
        /// built. Each attribute and stored stack is marked visited before use, so a repeat yields
        /// null. Null also results from depth over the limit, an unresolvable code or, for the
        /// first form, the excluded dough state.
        /// </summary>
        private static ItemStack ToItemstack(IAttribute attribute, IWorldAccessor world, IngredientReadContext context, int depth)
        {
            if (attribute == null) return null;
            if (depth > MaxIngredientReadDepth) return null;

            if (attribute is ItemstackAttribute itemstackAttribute)
            {
                if (!context.TryVisitAttribute(attribute)) return null;

                ItemStack storedStack = itemstackAttribute.value;
                if (storedStack == null || !context.TryVisitStack(storedStack)) return null;
                // The stored stack is resolved against the world only when it has no collectible
                // yet, and a failed resolution yields null.
                if (storedStack.Collectible == null && !storedStack.ResolveBlockOrItem(world)) return null;

                return storedStack.Collectible != null && !IsKnownNonFoodDoughContainerState(storedStack) ? storedStack : null;
            }

            if (!(attribute is ITreeAttribute itemstackTree)) return null;

            var nestedStack = itemstackTree["itemstack"];
            if (nestedStack != null)
            {
                if (!context.TryVisitAttribute(attribute)) return null;
                return ToItemstack(nestedStack, world, context, depth + 1);
            }

            string code = itemstackTree.GetString("code");
            if (string.IsNullOrWhiteSpace(code)) return null;

            if (!context.TryVisitAttribute(attribute)) return null;

            CollectibleObject collectible = ResolveCollectible(world, code);
            if (collectible == null) return null;

            // "quantity" takes precedence over "stacksize", the default is 1 and the result is at
            // least 1. A quantity of 0 or -5 becomes 1, and a tree with only a stacksize of 4
            // gives 4.
            int quantity = Math.Max(1, itemstackTree.GetInt("quantity", itemstackTree.GetInt("stacksize", 1)));
            ItemStack stack = new ItemStack(collectible, quantity);

            // Stored attributes are copied only at an allowed depth, for a tree with at most 64
            // entries and no container keys. Otherwise the new stack is built without them.
            if (itemstackTree["attributes"] is ITreeAttribute attributeTree && CanCloneStackAttributes(attributeTree, depth + 1))
            {
                stack.Attributes = attributeTree.Clone();
            }

            // The constructed stack is resolved against the world, and null is returned if that
            // leaves it without a collectible.
            stack.ResolveBlockOrItem(world);
            return stack.Collectible == null ? null : stack;
        }

        /// <summary>
        /// Normalizes the code, then answers from the world's cache, including cached misses. On a
        /// cache miss it parses an AssetLocation, looks up an item and then a block by that exact
        /// code, and finally scans all collectibles for one whose own code normalizes to the same
        /// string. Every outcome, null included, is cached under the normalized code.
        /// </summary>
        public static CollectibleObject ResolveCollectible(IWorldAccessor world, string code)
        {
            string normalizedCode = NormalizeFoodCode(code);
            if (string.IsNullOrWhiteSpace(normalizedCode)) return null;

            CollectibleResolutionCache cache = ResolutionCaches.GetOrCreateValue(world);
            lock (cache)
            {
                if (cache.CollectiblesByNormalizedCode.TryGetValue(normalizedCode, out CollectibleObject cachedCollectible))
                {
                    return cachedCollectible;
                }
            }

            // Codes that do not parse into a valid AssetLocation are cached as null.
            AssetLocation assetLocation = AssetLocation.CreateOrNull(normalizedCode);
            if (assetLocation == null || !assetLocation.Valid)
            {
                CacheResolvedCollectible(cache, normalizedCode, null);
                return null;
            }

            CollectibleObject direct = world.GetItem(assetLocation) ?? world.GetBlock(assetLocation) as CollectibleObject;
            if (direct != null)
            {
                CacheResolvedCollectible(cache, normalizedCode, direct);
                return direct;
            }

            CollectibleObject match = null;
            string matchCode = string.Empty;
            // Among several collectibles that normalize alike, the ordinal-smallest short code
            // wins. "x-north" beats "x-south" when both reduce to "x", whatever the enumeration
            // order.
            foreach (var collectible in world.Collectibles)
            {
                string collectibleCode = collectible?.Code?.ToShortString();
                if (string.IsNullOrWhiteSpace(collectibleCode)) continue;
                if (!string.Equals(NormalizeFoodCode(collectibleCode), normalizedCode, StringComparison.Ordinal)) continue;

                if (match == null || string.CompareOrdinal(collectibleCode, matchCode) < 0)
                {
                    match = collectible;
                    matchCode = collectibleCode;
                }
            }

            CacheResolvedCollectible(cache, normalizedCode, match);
            return match;
        }

        /// <summary>
        /// Rejects deeper levels, trees over 64 entries and trees holding "contents", "ucontents"
        /// or "pieProperties".
        /// </summary>
        private static bool CanCloneStackAttributes(ITreeAttribute attributeTree, int depth)
        {
            return depth <= MaxIngredientReadDepth &&
                   attributeTree.Count <= MaxIngredientCount &&
                   !attributeTree.HasAttribute(ContentsAttributeKey) &&
                   !attributeTree.HasAttribute(LegacyContentsAttributeKey) &&
                   !attributeTree.HasAttribute(PiePropertiesAttributeKey);
        }

        /// <summary>
        /// Writes under the same lock that the read in ResolveCollectible takes. A later write for
        /// the same code replaces the earlier one.
        /// </summary>
        private static void CacheResolvedCollectible(CollectibleResolutionCache cache, string normalizedCode, CollectibleObject collectible)
        {
            lock (cache)
            {
                cache.CollectiblesByNormalizedCode[normalizedCode] = collectible;
            }
        }

        /// <summary>
        /// Appends one line wrapped in a font tag with the given color, followed by a newline. line
        /// and colorHex are inserted verbatim.
        /// </summary>
        public static void AppendColoredLine(StringBuilder dsc, string line, string colorHex)
        {
            dsc.AppendLine($"<font color=\"{colorHex}\">{line}</font>");
        }
    }
}
