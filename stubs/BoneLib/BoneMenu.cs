// Stand-in for BoneLib's BoneMenu: a tree of pages and elements. The host finds an element by its path
// (e.g. "Page/Sub page/Label") and presses it or sets it from text.
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element(string name, Color color)
{
    public string Name { get; } = name;
    public Color Color { get; } = color;
    public virtual void Press() => throw new InvalidOperationException($"'{Name}' cannot be pressed");
    /// <summary>Parses the text, clamps it to the element's bounds, stores it and invokes the callback.</summary>
    public virtual void Set(string text) => throw new InvalidOperationException($"'{Name}' holds no value");
}

public sealed class FunctionElement(string name, Color color, Action callback) : Element(name, color)
{
    public override void Press() => callback?.Invoke();
}

public sealed class BoolElement(string name, Color color, bool value, Action<bool> callback) : Element(name, color)
{
    public bool Value { get; private set; } = value;
    public override void Set(string text)
    {
        if (!bool.TryParse(text.Trim(), out var v)) throw new FormatException($"'{text}' is not true/false");
        Value = v; callback?.Invoke(v);
    }
}

public sealed class FloatElement(string name, Color color, float value, float min, float max, Action<float> callback) : Element(name, color)
{
    public float Value { get; private set; } = value;
    public override void Set(string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !float.IsFinite(v)) throw new FormatException($"'{text}' is not a number");
        Value = Math.Clamp(v, min, max); callback?.Invoke(Value);
    }
}

public sealed class IntElement(string name, Color color, int value, int min, int max, Action<int> callback) : Element(name, color)
{
    public int Value { get; private set; } = value;
    public override void Set(string text)
    {
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) throw new FormatException($"'{text}' is not a whole number");
        Value = (int)Math.Clamp(v, min, max); callback?.Invoke(Value);
    }
}

public sealed class Page(string name, Color color) : Element(name, color)
{
    public static Page Root { get; private set; } = new("Root", Color.white);
    /// <summary>Replaces the root with an empty page, for a fresh start.</summary>
    public static void ResetRoot() => Root = new("Root", Color.white);
    /// <summary>The element at a path below the root, or null.</summary>
    public static Element Find(string path) => Root.Get(path);

    public List<Element> Elements { get; } = new();
    T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    public Page CreatePage(string name, Color color) => Add(new Page(name, color));
    public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
    public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) => Add(new FloatElement(name, color, value, min, max, callback));
    public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) => Add(new IntElement(name, color, value, min, max, callback));

    /// <summary>The element at a path below this page; names may themselves contain '/'.</summary>
    public Element Get(string path)
    {
        foreach (var e in Elements)
        {
            if (e.Name == path) return e;
            if (e is Page p && path.StartsWith(e.Name + "/", StringComparison.Ordinal) && p.Get(path[(e.Name.Length + 1)..]) is { } found) return found;
        }
        return null;
    }
}
