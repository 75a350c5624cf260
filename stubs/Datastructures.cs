// A stand-in for the game API's tree attributes and JSON objects, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// Attribute trees here are plain in-memory dictionaries of typed values. Their getters return the
/// default when a key is missing or holds another type, and their setters replace the entry. Clone
/// copies each entry through that entry's own Clone. SyncedTreeAttribute, when a path is marked
/// dirty, calls only the listeners registered on that exact path. JsonObject wraps a Json.NET
/// token: a missing key gives a wrapper of null, and AsObject returns the default for a null token.
/// </summary>
public interface IAttribute
{
  IAttribute Clone();
}

public class ScalarAttribute<T> : IAttribute
{
  public T value;

  public IAttribute Clone() => (IAttribute)MemberwiseClone();
}

public class IntAttribute : ScalarAttribute<int> { }

public class FloatAttribute : ScalarAttribute<float> { }

public class DoubleAttribute : ScalarAttribute<double> { }

public class StringAttribute : ScalarAttribute<string> { }

public class ItemstackAttribute : IAttribute
{
  public ItemStack value;

  public ItemstackAttribute(ItemStack value)
  {
    this.value = value;
  }

  public IAttribute Clone() => new ItemstackAttribute(value?.Clone());
}

public class TreeArrayAttribute : IAttribute
{
  public TreeAttribute[] value;

  public TreeArrayAttribute(TreeAttribute[] value)
  {
    this.value = value;
  }

  public IAttribute Clone() => new TreeArrayAttribute(value?.Select(tree => (TreeAttribute)tree.Clone()).ToArray());
}

public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
{
  IAttribute this[string key] { get; set; }
  int Count { get; }
  bool HasAttribute(string key);
  void RemoveAttribute(string key);
  string GetString(string key, string defaultValue = null);
  int GetInt(string key, int defaultValue = 0);
  float GetFloat(string key, float defaultValue = 0);
  double GetDouble(string key, double defaultValue = 0);
  void SetString(string key, string value);
  void SetInt(string key, int value);
  void SetFloat(string key, float value);
  void SetDouble(string key, double value);
  ITreeAttribute GetTreeAttribute(string key);
  ITreeAttribute GetOrAddTreeAttribute(string key);
  new ITreeAttribute Clone();
}

public class TreeAttribute : ITreeAttribute
{
  private readonly Dictionary<string, IAttribute> attributes = new();

  public IAttribute this[string key]
  {
    get => attributes.TryGetValue(key, out IAttribute attribute) ? attribute : null;
    set => attributes[key] = value;
  }

  public int Count => attributes.Count;

  public bool HasAttribute(string key) => attributes.ContainsKey(key);

  public void RemoveAttribute(string key) => attributes.Remove(key);

  public string GetString(string key, string defaultValue = null) => (this[key] as StringAttribute)?.value ?? defaultValue;

  public int GetInt(string key, int defaultValue = 0) => this[key] is IntAttribute attribute ? attribute.value : defaultValue;

  public float GetFloat(string key, float defaultValue = 0) => this[key] is FloatAttribute attribute ? attribute.value : defaultValue;

  public double GetDouble(string key, double defaultValue = 0) => this[key] is DoubleAttribute attribute ? attribute.value : defaultValue;

  public void SetString(string key, string value) => this[key] = new StringAttribute { value = value };

  public void SetInt(string key, int value) => this[key] = new IntAttribute { value = value };

  public void SetFloat(string key, float value) => this[key] = new FloatAttribute { value = value };

  public void SetDouble(string key, double value) => this[key] = new DoubleAttribute { value = value };

  public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

  public ITreeAttribute GetOrAddTreeAttribute(string key)
  {
    if (GetTreeAttribute(key) is not { } tree)
    {
      this[key] = tree = new TreeAttribute();
    }

    return tree;
  }

  public ITreeAttribute Clone()
  {
    TreeAttribute clone = new();
    foreach ((string key, IAttribute value) in attributes)
    {
      clone[key] = value?.Clone();
    }

    return clone;
  }

  IAttribute IAttribute.Clone() => Clone();

  public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A tree that tells the listeners registered on a path when that path is marked dirty, as the
/// game does when it syncs an entity's watched attributes.
/// </summary>
public class SyncedTreeAttribute : TreeAttribute
{
  private readonly List<(string Path, Action Listener)> listeners = new();

  public void RegisterModifiedListener(string path, Action listener) => listeners.Add((path, listener));

  public void UnregisterListener(Action listener) => listeners.RemoveAll(entry => entry.Listener == listener);

  public void MarkPathDirty(string path)
  {
    foreach ((string listenedPath, Action listener) in listeners.ToArray())
    {
      if (listenedPath == path)
      {
        listener();
      }
    }
  }
}

public class JsonObject
{
  private readonly JToken token;

  public JsonObject(JToken token)
  {
    this.token = token;
  }

  public JsonObject this[string key] => new((token as JObject)?[key]);

  public T AsObject<T>(T defaultValue = default) => token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
}
