// A stand-in for the game API's client side. The GUI is a renderer and is not rebuilt: the composer
// and its elements record what a dialog gives them and hand clicks, typing and scrolling to the
// dialog's handlers, so a host can read and drive a dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

/// <summary>
/// Layout, background and drawing calls return at once, so sizes and clipping mean nothing here
/// beyond the absolute Y that CalcWorldBounds sums.
/// </summary>
public interface IClientPlayer : IPlayer { }

public interface IClientWorldAccessor : IWorldAccessor
{
  IClientPlayer Player { get; }
}

public enum GlKeys
{
  P,
}

public enum HotkeyType
{
  GUIOrOtherControls,
}

public class KeyCombination { }

public delegate bool ActionConsumable<T>(T t);

public interface IInputAPI
{
  void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type);
  void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
}

public interface IGuiAPI
{
  List<GuiDialog> OpenedGuis { get; }
  GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
}

public interface ICoreClientAPI : ICoreAPI
{
  new IClientWorldAccessor World { get; }
  IGuiAPI Gui { get; }
  IInputAPI Input { get; }
}

public abstract class GuiDialog : IDisposable
{
  protected ICoreClientAPI capi;
  private bool opened;

  protected GuiDialog(ICoreClientAPI capi)
  {
    this.capi = capi;
  }

  public GuiComposer SingleComposer { get; set; }
  public abstract string ToggleKeyCombinationCode { get; }

  public bool IsOpened() => opened;

  public virtual bool TryOpen()
  {
    opened = true;
    capi.Gui.OpenedGuis.Add(this);
    OnGuiOpened();
    return true;
  }

  public virtual bool TryClose()
  {
    opened = false;
    capi.Gui.OpenedGuis.Remove(this);
    OnGuiClosed();
    return true;
  }

  public virtual void OnGuiOpened() { }

  public virtual void OnGuiClosed() { }

  public virtual void OnRenderGUI(float deltaTime) { }

  public virtual void Dispose() { }
}

public class ElementBounds
{
  public double fixedX;
  public double fixedY;
  public double fixedWidth;
  public double fixedHeight;
  public double absY;
  public ElementBounds ParentBounds;

  public static ElementBounds Fixed(double x, double y, double width, double height) =>
    new() { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };

  public ElementBounds WithParent(ElementBounds bounds)
  {
    ParentBounds = bounds;
    return this;
  }

  /// <summary>
  /// Returns the bounds unchanged, unlike the game's, which stores the padding on them.
  /// </summary>
  public ElementBounds WithFixedPadding(double x, double y) => this;

  /// <summary>
  /// Works out only absY, as the parent's absY plus fixedY (40 under a parent at 100 gives 140),
  /// while the game computes every absolute position and size.
  /// </summary>
  public void CalcWorldBounds() => absY = (ParentBounds?.absY ?? 0) + fixedY;
}

public static class ElementStdBounds
{
  public static ElementBounds AutosizedMainDialog => new();

  public static ElementBounds DialogBackground() => new();

  public static ElementBounds VerticalScrollbar(ElementBounds parentBounds) =>
    ElementBounds.Fixed(parentBounds.fixedX + parentBounds.fixedWidth + 3, parentBounds.fixedY, 20, parentBounds.fixedHeight);
}

public static class GuiStyle
{
  public static double ElementToDialogPadding = 20;
  public static double[] ActiveButtonTextColor = { 0.77, 0.74, 0.64, 1 };
}

public class CairoFont
{
  public double[] Color = { 1, 1, 1, 1 };

  public static CairoFont WhiteSmallText() => new();

  public static CairoFont SmallTextInput() => new();

  public CairoFont WithColor(double[] color)
  {
    Color = color;
    return this;
  }
}

public class MouseEvent { }

public class GuiTab
{
  public string Name;
  public int DataInt;
}

public abstract class GuiElement
{
  protected GuiElement(ICoreClientAPI capi, ElementBounds bounds)
  {
    api = capi;
    Bounds = bounds;
  }

  protected ICoreClientAPI api;
  public ElementBounds Bounds;
  public bool Enabled = true;
  public virtual bool Focusable => false;

  public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
}

public class GuiElementTextInput : GuiElement
{
  private readonly Action<string> onTextChanged;

  public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
    : base(capi, bounds)
  {
    this.onTextChanged = onTextChanged;
  }

  public string Text { get; private set; } = string.Empty;
  public string PlaceHolderText { get; private set; }

  public void SetPlaceHolderText(string text) => PlaceHolderText = text;

  public void SetValue(string text, bool setCaretPosToEnd = true)
  {
    Text = text;
    onTextChanged(text);
  }
}

public class GuiElementHorizontalTabs : GuiElement
{
  private readonly Action<int> handler;

  public GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, ElementBounds bounds, Action<int> handler)
    : base(capi, bounds)
  {
    Tabs = tabs;
    this.handler = handler;
  }

  public GuiTab[] Tabs { get; }
  public int ActiveElement { get; private set; }

  public void SetValue(int selectedIndex, bool callhandler = true)
  {
    ActiveElement = selectedIndex;
    if (callhandler)
    {
      handler(Tabs[selectedIndex].DataInt);
    }
  }
}

public class GuiElementScrollbar : GuiElement
{
  private readonly Action<float> onNewScrollbarValue;

  public GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds)
    : base(capi, bounds)
  {
    this.onNewScrollbarValue = onNewScrollbarValue;
  }

  public float CurrentYPosition { get; set; }

  /// <summary>
  /// Ignores both heights, unlike the game's scrollbar, which sizes its handle and range from them.
  /// </summary>
  public void SetHeights(float visibleHeight, float totalHeight) { }

  /// <summary>
  /// What dragging the handle does: moves it and hands the new offset to the dialog.
  /// </summary>
  public void ScrollTo(float value)
  {
    CurrentYPosition = value;
    onNewScrollbarValue(value);
  }
}

public abstract class RichTextComponentBase
{
  protected RichTextComponentBase(ICoreClientAPI api)
  {
    this.api = api;
  }

  protected ICoreClientAPI api;
}

public class RichTextComponent : RichTextComponentBase
{
  public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font)
    : base(api)
  {
    DisplayText = displayText;
    Font = font;
  }

  public string DisplayText;
  public CairoFont Font;
}

public class ItemstackTextComponent : RichTextComponentBase
{
  public ItemstackTextComponent(ICoreClientAPI api, ItemStack itemstack, double size, double rightSidePadding)
    : base(api)
  {
    Itemstack = itemstack;
  }

  public ItemStack Itemstack;
}

public class GuiElementRichtext : GuiElement
{
  /// <summary>
  /// The height of one line of text; a text's height grows with its lines.
  /// </summary>
  public const double LineHeight = 25;

  public GuiElementRichtext(ICoreClientAPI capi, RichTextComponentBase[] components, ElementBounds bounds)
    : base(capi, bounds)
  {
    SetNewText(components);
  }

  public RichTextComponentBase[] Components { get; private set; }
  public double TotalHeight { get; private set; }

  public void SetNewText(RichTextComponentBase[] components)
  {
    Components = components;
    // Counts newline-split lines of text components only, so "a\nb\n" gives 50 and item stacks add
    // nothing, while the game measures laid-out components against the width.
    TotalHeight = LineHeight * components.OfType<RichTextComponent>().Sum(text => text.DisplayText.TrimEnd('\n').Split('\n').Length);
  }
}

public class GuiComposer
{
  private readonly ICoreClientAPI capi;
  private readonly Dictionary<string, GuiElement> elements = new();

  public GuiComposer(ICoreClientAPI capi)
  {
    this.capi = capi;
  }

  public string Title { get; private set; }
  public Action OnTitleBarClose { get; private set; }
  public IEnumerable<GuiElement> Elements => elements.Values;

  public GuiComposer AddShadedDialogBG(ElementBounds bounds) => this;

  public GuiComposer AddDialogTitleBar(string text, Action onClose)
  {
    Title = text;
    OnTitleBarClose = onClose;
    return this;
  }

  public GuiComposer BeginChildElements(ElementBounds bounds) => this;

  public GuiComposer EndChildElements() => this;

  public GuiComposer BeginClip(ElementBounds clipBounds) => this;

  public GuiComposer EndClip() => this;

  public GuiComposer AddInset(ElementBounds bounds, int depth) => this;

  public GuiComposer AddInteractiveElement(GuiElement element, string key)
  {
    elements[key] = element;
    return this;
  }

  public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key) =>
    AddInteractiveElement(new GuiElementHorizontalTabs(capi, tabs, bounds, onTabClicked), key);

  public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key) =>
    AddInteractiveElement(new GuiElementScrollbar(capi, onNewScrollbarValue, bounds), key);

  public GuiComposer AddRichtext(RichTextComponentBase[] components, ElementBounds bounds, string key) =>
    AddInteractiveElement(new GuiElementRichtext(capi, components, bounds), key);

  /// <summary>
  /// Builds nothing, unlike the game's Compose, which lays out and draws the elements added.
  /// </summary>
  public GuiComposer Compose() => this;

  public GuiElementTextInput GetTextInput(string key) => (GuiElementTextInput)elements[key];

  public GuiElementHorizontalTabs GetHorizontalTabs(string key) => (GuiElementHorizontalTabs)elements[key];

  public GuiElementScrollbar GetScrollbar(string key) => (GuiElementScrollbar)elements[key];

  public GuiElementRichtext GetRichtext(string key) => (GuiElementRichtext)elements[key];
}
