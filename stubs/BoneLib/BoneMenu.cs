// Stand-in for BoneLib's BoneMenu: a tree of pages and elements. The host finds an element by its path
// (e.g. "Page/Sub page/Label") and presses it or sets it from text.
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element(string name)
{
    public string Name { get; } = name;
    public virtual void Press() => throw new InvalidOperationException($"'{Name}' cannot be pressed");
    /// <summary>Parses the text, clamps it to the element's bounds and invokes the callback.</summary>
    public virtual void Set(string text) => throw new InvalidOperationException($"'{Name}' holds no value");
}

public sealed class FunctionElement(string name, Action callback) : Element(name)
{
    public override void Press() => callback?.Invoke();
}

public sealed class BoolElement(string name, Action<bool> callback) : Element(name)
{
    public override void Set(string text)
    {
        if (!bool.TryParse(text.Trim(), out var v)) throw new FormatException($"'{text}' is not true/false");
        callback?.Invoke(v);
    }
}

public sealed class FloatElement(string name, float min, float max, Action<float> callback) : Element(name)
{
    public override void Set(string text)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !float.IsFinite(v)) throw new FormatException($"'{text}' is not a number");
        callback?.Invoke(Math.Clamp(v, min, max));
    }
}

public sealed class IntElement(string name, int min, int max, Action<int> callback) : Element(name)
{
    public override void Set(string text)
    {
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) throw new FormatException($"'{text}' is not a whole number");
        callback?.Invoke((int)Math.Clamp(v, min, max));
    }
}

public sealed class Page(string name) : Element(name)
{
    public static Page Root { get; private set; } = new("Root");
    /// <summary>Replaces the root with an empty page, for a fresh start.</summary>
    public static void ResetRoot() => Root = new("Root");
    /// <summary>The element at a path below the root, or null.</summary>
    public static Element Find(string path) => Root.Get(path);

    public List<Element> Elements { get; } = new();
    T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    public Page CreatePage(string name, Color color) => Add(new Page(name));
    public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, callback));
    public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) => Add(new FloatElement(name, min, max, callback));
    public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) => Add(new IntElement(name, min, max, callback));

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
