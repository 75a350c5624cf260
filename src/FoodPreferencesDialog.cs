/*
 * Shows a client dialog listing the player's food preferences in one tab per tier, plus a cravings
 * tab and a search box that filters across every tier. ComposeDialog rebuilds the whole GUI from
 * the service's data in several cases: when the dialog opens, when a tab is clicked, and on the
 * next frame after pendingRefresh is set. That flag is set by a change under the player's watched
 * "foodpreferences" attribute, or by a quarter-hour in-game timer while the cravings tab is shown.
 * Typing in the search box only swaps the rich text through RefreshContent. After either path,
 * UpdateScrollbarHeights resets scrolling, and OnScrollbarChanged moves the content inside the
 * clip area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace FoodPreferences;

public sealed class FoodPreferencesDialog : GuiDialog
{
  private const string PreferencesRootKey = "foodpreferences";

  /// <summary>
  /// A null Tier marks the cravings tab; Name is used only for tier tabs.
  /// </summary>
  private sealed record TabSpec(string Name, FoodPreferenceTier? Tier);

  /// <summary>
  /// Array index is the tab index used by activeTabIndex and GuiTab.DataInt. The cravings entry has
  /// an empty name because BuildTabs gives it a localized label instead.
  /// </summary>
  private static readonly TabSpec[] TabSpecs =
  [
    new("Favorites", FoodPreferenceTier.Favorite),
    new("Liked", FoodPreferenceTier.Liked),
    new("Neutral", FoodPreferenceTier.Neutral),
    new("Disliked", FoodPreferenceTier.Disliked),
    new("Hated", FoodPreferenceTier.Hated),
    new(string.Empty, null),
  ];

  private readonly ICoreClientAPI clientApi;
  private readonly FoodPreferenceService service;
  /// <summary>
  /// Starts at 0 (Favorites) and survives recomposes, so the chosen tab stays selected.
  /// </summary>
  private int activeTabIndex;
  private ElementBounds? clipBounds;
  private ElementBounds? contentBounds;
  /// <summary>
  /// Unscrolled Y of the content; the scroll offset is subtracted from it.
  /// </summary>
  private double contentBaseY;
  /// <summary>
  /// Largest allowed scroll offset, recomputed whenever content changes.
  /// </summary>
  private double maxScrollOffset;
  private SyncedTreeAttribute? watchedAttributes;
  /// <summary>
  /// Deferred recompose request, consumed at the start of the next rendered frame.
  /// </summary>
  private bool pendingRefresh;
  public override string ToggleKeyCombinationCode => null;
  /// <summary>
  /// A negative value means no cravings refresh is scheduled.
  /// </summary>
  private double nextCravingsRefreshTotalHours = -1;

  private const string TabsKey = "tabs";
  private const string ScrollbarKey = "scrollbar";
  private const string ContentKey = "content";
  private const string SearchInputKey = "search";
  private string searchText = string.Empty;

  /// <summary>
  /// Refuses keyboard focus until clicked once, so opening or recomposing the dialog does not hand
  /// focus to the search box. Each recompose creates a new instance, which starts unfocusable
  /// again.
  /// </summary>
  private sealed class ClickFocusedTextInput : GuiElementTextInput
  {
    private bool canFocus;

    public ClickFocusedTextInput(
      ICoreClientAPI capi,
      ElementBounds bounds,
      Action<string> onTextChanged,
      CairoFont font
    )
      : base(capi, bounds, onTextChanged, font) { }

    public override bool Focusable => canFocus && Enabled;

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
      canFocus = true;
      base.OnMouseDownOnElement(api, args);
    }
  }

  public FoodPreferencesDialog(ICoreClientAPI capi, FoodPreferenceService service)
    : base(capi)
  {
    clientApi = capi;
    this.service = service;
  }

  public override bool TryOpen()
  {
    clientApi.Logger.Notification("[Food Preferences] TryOpen called.");
    // Recomposing before opening makes each open show current data.
    ComposeDialog();
    return base.TryOpen();
  }

  public override void OnGuiOpened()
  {
    clientApi.Logger.Notification("[Food Preferences] OnGuiOpened called.");
    base.OnGuiOpened();
    // The listener exists only while the dialog is open; closing and disposal remove it.
    RegisterWatchedAttributesListener();
  }

  public override void OnGuiClosed()
  {
    UnregisterWatchedAttributesListener();
    base.OnGuiClosed();
  }

  public override void Dispose()
  {
    UnregisterWatchedAttributesListener();
    base.Dispose();
  }

  public override void OnRenderGUI(float deltaTime)
  {
    if (IsOpened() && IsCravingsTabActive())
    {
      double totalHours = clientApi.World?.Calendar?.TotalHours ?? 0;
      // Example: the cravings tab is composed at TotalHours 100.0, so the next refresh is due at
      // 100.25. When the calendar reaches 100.25, the flag is set and the next due time becomes
      // 100.5.
      if (nextCravingsRefreshTotalHours < 0 || totalHours >= nextCravingsRefreshTotalHours)
      {
        pendingRefresh = true;
        nextCravingsRefreshTotalHours = totalHours + 0.25;
      }
    }

    // However many changes were flagged, this recomposes at most once per frame.
    if (pendingRefresh && IsOpened())
    {
      pendingRefresh = false;
      ComposeDialog();
    }

    base.OnRenderGUI(deltaTime);
  }

  private void ComposeDialog()
  {
    clientApi.Logger.Notification(
      "[Food Preferences] Composing dialog for tab {0}...",
      activeTabIndex
    );
    IClientPlayer player = clientApi.World.Player;
    IClientWorldAccessor world = clientApi.World;
    List<FoodPreferenceListEntry> entries = service.GetListEntries(player, world);
    IReadOnlyList<FoodCravingEntry> cravings = service.GetActiveCravings(player, world);
    // Counts come from all entries, ignoring the search, so tab labels always show full tier
    // totals.
    Dictionary<FoodPreferenceTier, int> countsByTier = entries
      .GroupBy(entry => entry.Tier)
      .ToDictionary(group => group.Key, group => group.Count());
    TabSpec selectedTab = TabSpecs[activeTabIndex];
    string normalizedSearch = searchText.Trim();
    bool isSearchMode = normalizedSearch.Length > 0;
    // A non-blank search overrides the tab and filters every tier. Without a search, a tier tab
    // keeps only its tier, and the cravings tab gets an empty list.
    List<FoodPreferenceListEntry> filteredEntries = isSearchMode
      ? FilterPreferenceEntries(entries, normalizedSearch)
      : selectedTab.Tier is { } selectedTier
        ? entries.Where(entry => entry.Tier == selectedTier).ToList()
        : [];

    ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog;
    ElementBounds backgroundBounds = ElementStdBounds
      .DialogBackground()
      .WithFixedPadding(GuiStyle.ElementToDialogPadding, GuiStyle.ElementToDialogPadding);
    // The fixed layout is stacked as follows: search at y 40, tabs at 75, then the inset at 115.
    // The clip sits 10 units inside the inset and is narrower, leaving room for the scrollbar on
    // the right.
    ElementBounds tabsBounds = ElementBounds.Fixed(0, 75, 760, 35);
    ElementBounds searchBounds = ElementBounds.Fixed(0, 40, 760, 25);
    ElementBounds scrollAreaBounds = ElementBounds.Fixed(0, 115, 760, 520);
    clipBounds = ElementBounds.Fixed(10, 125, 725, 500);
    // Content is positioned relative to the clip, and its fixedY becomes the scroll base.
    contentBounds = ElementBounds.Fixed(0, 0, 700, 500).WithParent(clipBounds);
    contentBaseY = contentBounds.fixedY;
    ElementBounds scrollbarBounds = ElementStdBounds.VerticalScrollbar(clipBounds);
    CairoFont tabFont = CairoFont.WhiteSmallText();
    CairoFont activeTabFont = CairoFont.WhiteSmallText().WithColor(GuiStyle.ActiveButtonTextColor);
    CairoFont searchInputFont = CairoFont
      .SmallTextInput()
      .WithColor(new double[] { 1, 1, 1, 0.9 });
    // While searching, the preference list is shown even when the cravings tab is selected.
    RichTextComponentBase[] contentComponents =
      selectedTab.Tier is not null || isSearchMode
        ? BuildPreferenceComponents(filteredEntries)
        : BuildCravingComponents(cravings);
    // The timer is armed only on the cravings tab, including while a search is active there; tier
    // tabs disable it with -1.
    nextCravingsRefreshTotalHours =
      selectedTab.Tier is null
        ? (clientApi.World?.Calendar?.TotalHours ?? 0) + 0.25
        : -1;

    SingleComposer = clientApi
      .Gui.CreateCompo("foodpreferences.dialog", dialogBounds)
      .AddShadedDialogBG(backgroundBounds)
      .AddDialogTitleBar(Lang.Get("foodpreferences:title"), OnTitleBarClose)
      .BeginChildElements(backgroundBounds)
      .AddInteractiveElement(
        new ClickFocusedTextInput(clientApi, searchBounds, OnSearchTextChanged, searchInputFont),
        SearchInputKey
      )
      .AddHorizontalTabs(
        BuildTabs(countsByTier, cravings.Count),
        tabsBounds,
        OnTabClicked,
        tabFont,
        activeTabFont,
        TabsKey
      )
      .AddInset(scrollAreaBounds, 4)
      .AddVerticalScrollbar(OnScrollbarChanged, scrollbarBounds, ScrollbarKey)
      .BeginClip(clipBounds)
      .AddRichtext(contentComponents, contentBounds, ContentKey)
      .EndClip()
      .EndChildElements()
      .Compose();
    SingleComposer.GetTextInput(SearchInputKey).SetPlaceHolderText(Lang.Get("foodpreferences:search.placeholder"));
    // The new input element starts empty, so the stored search text is written back into it.
    SingleComposer.GetTextInput(SearchInputKey).SetValue(searchText, true);
    SingleComposer.GetHorizontalTabs(TabsKey).SetValue(activeTabIndex, false);
    // Each recompose returns the scroll position to the top.
    UpdateScrollbarHeights();

    clientApi.Logger.Notification("[Food Preferences] Dialog composition complete.");
  }

  private void OnTitleBarClose() => TryClose();

  private void RegisterWatchedAttributesListener()
  {
    // Clearing first avoids a second registration if the dialog is opened again.
    UnregisterWatchedAttributesListener();
    watchedAttributes = clientApi.World?.Player?.Entity?.WatchedAttributes;
    // If the player entity is not available yet, no listener is added and watchedAttributes stays
    // null.
    watchedAttributes?.RegisterModifiedListener(PreferencesRootKey, OnPreferencesChanged);
  }

  private void UnregisterWatchedAttributesListener()
  {
    if (watchedAttributes is null)
    {
      return;
    }

    watchedAttributes.UnregisterListener(OnPreferencesChanged);
    watchedAttributes = null;
  }

  private void OnPreferencesChanged()
  {
    pendingRefresh = true;
  }

  private void OnTabClicked(int tabIndex)
  {
    // Out-of-range indexes are ignored. A valid tab triggers a full recompose so the counts and
    // the cravings timer match the new tab.
    if (tabIndex < 0 || tabIndex >= TabSpecs.Length)
    {
      return;
    }

    activeTabIndex = tabIndex;
    ComposeDialog();
  }

  private void OnSearchTextChanged(string value)
  {
    string nextValue = value ?? string.Empty;
    // Skips rebuilding when the reported text matches the stored text exactly.
    if (string.Equals(searchText, nextValue, StringComparison.Ordinal))
    {
      return;
    }

    searchText = nextValue;
    RefreshContent();
  }

  /// <summary>
  /// Uses the same content selection as ComposeDialog but replaces only the rich text. Tab counts,
  /// the cravings timer and the input element are left as they are.
  /// </summary>
  private void RefreshContent()
  {
    if (SingleComposer is null)
    {
      return;
    }

    IClientPlayer player = clientApi.World.Player;
    IClientWorldAccessor world = clientApi.World;
    List<FoodPreferenceListEntry> entries = service.GetListEntries(player, world);
    TabSpec selectedTab = TabSpecs[activeTabIndex];
    string normalizedSearch = searchText.Trim();
    bool isSearchMode = normalizedSearch.Length > 0;
    RichTextComponentBase[] contentComponents = isSearchMode
      ? BuildPreferenceComponents(FilterPreferenceEntries(entries, normalizedSearch))
      : selectedTab.Tier is { } selectedTier
        ? BuildPreferenceComponents(entries.Where(entry => entry.Tier == selectedTier).ToList())
        : BuildCravingComponents(service.GetActiveCravings(player, world));
    SingleComposer.GetRichtext(ContentKey).SetNewText(contentComponents);
    UpdateScrollbarHeights();
  }

  private void UpdateScrollbarHeights()
  {
    if (
      SingleComposer is null
      || clipBounds is null
    )
    {
      return;
    }

    GuiElementRichtext richtext = SingleComposer.GetRichtext(ContentKey);
    float clipHeight = (float)clipBounds.fixedHeight;
    // Example: a 500-high clip with 1300 of content gives a total of 1300 and a max offset of 800.
    // With 300 of content, the total is raised to 500 and the max offset is 0.
    float totalHeight = (float)Math.Max(clipHeight, richtext.TotalHeight);
    maxScrollOffset = Math.Max(0, totalHeight - clipHeight);
    SingleComposer.GetScrollbar(ScrollbarKey).SetHeights(clipHeight, totalHeight);
    // Resets to the top and applies offset 0 immediately so the content bounds match the
    // scrollbar.
    SingleComposer.GetScrollbar(ScrollbarKey).CurrentYPosition = 0;
    OnScrollbarChanged(0);
  }

  private void OnScrollbarChanged(float value)
  {
    if (contentBounds is null || SingleComposer is null)
    {
      return;
    }

    // Example: with a max offset of 800 and a base of 0, a value of 900 clamps to 800, giving
    // fixedY -800.
    double offset = Math.Clamp(value, 0, maxScrollOffset);
    ElementBounds richTextBounds = SingleComposer.GetRichtext(ContentKey).Bounds;
    richTextBounds.fixedY = contentBaseY - offset;
    // Recalculates world bounds so the moved position is used when drawing.
    richTextBounds.CalcWorldBounds();
  }

  /// <summary>
  /// Produces labels such as "Liked (3)"; a tier with no entries shows (0). The cravings label uses
  /// the active craving count.
  /// </summary>
  private GuiTab[] BuildTabs(
    IReadOnlyDictionary<FoodPreferenceTier, int> countsByTier,
    int activeCravingCount
  ) =>
    TabSpecs
      .Select(
        (spec, index) =>
          new GuiTab
          {
            Name = spec.Tier is null
              ? $"{Lang.Get("foodpreferences:tab.cravings")} ({activeCravingCount})"
              : $"{spec.Name} ({(countsByTier.TryGetValue(spec.Tier.Value, out int count) ? count : 0)})",
            DataInt = index,
          }
      )
      .ToArray();

  /// <summary>
  /// Case-insensitive substring match against the name, code or tier display name, so typing a tier
  /// name lists that whole tier.
  /// </summary>
  private static List<FoodPreferenceListEntry> FilterPreferenceEntries(
    IReadOnlyList<FoodPreferenceListEntry> entries,
    string query
  ) =>
    entries.Where(
      entry =>
        entry.Name.Contains(query, StringComparison.InvariantCultureIgnoreCase)
        || entry.Code.Contains(query, StringComparison.InvariantCultureIgnoreCase)
        || entry.Tier.DisplayName().Contains(query, StringComparison.InvariantCultureIgnoreCase)
    )
      .ToList();

  private RichTextComponentBase[] BuildPreferenceComponents(List<FoodPreferenceListEntry> entries)
  {
    // An empty list shows a single grey placeholder line instead of nothing.
    if (entries.Count == 0)
    {
      return
      [
        new RichTextComponent(
          clientApi,
          Lang.Get("foodpreferences:empty"),
          CairoFont.WhiteSmallText().WithColor(new[] { 0.6, 0.6, 0.6, 1.0 })
        ),
      ];
    }

    IClientPlayer player = clientApi.World.Player;
    bool acquiredTasteEnabled = service.IsAcquiredTasteEnabled();
    // Each entry adds two components: an item icon and its text.
    List<RichTextComponentBase> children = new(entries.Count * 2);
    foreach (FoodPreferenceListEntry entry in entries)
    {
      children.Add(new ItemstackTextComponent(clientApi, entry.Stack, 24, 6));

      string label =
        $"{entry.Name} - {entry.Tier.DisplayName()} ({FoodPreferenceFormatting.FormatPercent(service.GetTierModifier(entry.Tier))})";
      // Progress lines appear only when the feature is on, the tier can gain an acquired taste,
      // and progress is active.
      if (acquiredTasteEnabled && service.CanGainAcquiredTaste(entry.Tier))
      {
        AcquiredTasteProgressInfo progressInfo = service.GetAcquiredTasteProgressInfo(
          player,
          entry.Code,
          entry.Tier
        );
        if (progressInfo.IsActive)
        {
          label +=
            $"\nAcquired Taste: {FoodPreferenceFormatting.FormatSatiety(progressInfo.Progress)} / {FoodPreferenceFormatting.FormatSatiety(progressInfo.Threshold)} saturation";
          label +=
            $"\nWindow cap: {FoodPreferenceFormatting.FormatSatiety(progressInfo.WindowProgress)} / {FoodPreferenceFormatting.FormatSatiety(progressInfo.WindowCap)} this {FoodPreferenceFormatting.FormatSatiety(progressInfo.WindowHours)}h period";
          label +=
            $"\nWindow refreshes in: {FoodPreferenceFormatting.FormatInGameTimeRemaining(progressInfo.WindowRefreshHoursRemaining)}";
        }
      }
      children.Add(
        new RichTextComponent(
          clientApi,
          $"{label}\n",
          CairoFont.WhiteSmallText().WithColor(FoodPreferenceColors.GetTierColor(entry.Tier))
        )
      );
    }

    return children.ToArray();
  }

  private RichTextComponentBase[] BuildCravingComponents(IReadOnlyList<FoodCravingEntry> cravings)
  {
    // With no cravings, a single grey message is shown.
    if (cravings.Count == 0)
    {
      return
      [
        new RichTextComponent(
          clientApi,
          Lang.Get("foodpreferences:cravings.none"),
          CairoFont.WhiteSmallText().WithColor(new[] { 0.6, 0.6, 0.6, 1.0 })
        ),
      ];
    }

    double totalHours = clientApi.World?.Calendar?.TotalHours ?? 0;
    // Falls back to 24 hours per day when no calendar is available.
    float hoursPerDay = clientApi.World?.Calendar?.HoursPerDay ?? 24;
    List<RichTextComponentBase> children = new(cravings.Count * 2);
    foreach (FoodCravingEntry craving in cravings)
    {
      // Clamped at zero so an expired craving shows no time left rather than a negative value.
      double hoursRemaining = Math.Max(0, craving.ExpiresTotalHours - totalHours);
      children.Add(new ItemstackTextComponent(clientApi, craving.Stack, 24, 6));
      children.Add(
        new RichTextComponent(
          clientApi,
          $"{craving.Name}\n{Lang.Get("foodpreferences:cravings.group")}: {GetCravingGroupLabel(craving.FoodGroup)}\n{Lang.Get("foodpreferences:cravings.expiresin")}: {FoodPreferenceFormatting.FormatInGameDaysHoursRemaining((float)hoursRemaining, hoursPerDay)}\n",
          CairoFont.WhiteSmallText().WithColor(new[] { 0.7, 0.85, 1.0, 1.0 })
        )
      );
    }

    return children.ToArray();
  }

  /// <summary>
  /// Groups without a listed case fall back to the enum name.
  /// </summary>
  private static string GetCravingGroupLabel(FoodCravingGroup group) =>
    group switch
    {
      FoodCravingGroup.Fruit => Lang.Get("foodpreferences:foodgroup.fruit"),
      FoodCravingGroup.Vegetable => Lang.Get("foodpreferences:foodgroup.vegetable"),
      FoodCravingGroup.Grain => Lang.Get("foodpreferences:foodgroup.grain"),
      FoodCravingGroup.Protein => Lang.Get("foodpreferences:foodgroup.protein"),
      FoodCravingGroup.Dairy => Lang.Get("foodpreferences:foodgroup.dairy"),
      _ => group.ToString(),
    };

  /// <summary>
  /// Bounds-checked, so an out-of-range index counts as not the cravings tab.
  /// </summary>
  private bool IsCravingsTabActive() =>
    activeTabIndex >= 0
    && activeTabIndex < TabSpecs.Length
    && TabSpecs[activeTabIndex].Tier is null;

}
