// Stand-in for MelonLoader's mod base, info attribute and logger; the host registers mods and calls the
// lifecycle methods. The logger writes "[Name] text" lines to Console.Out.
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
    public Type SystemType { get; }
    public string Name { get; }
}

public static class MelonLogger
{
    public class Instance(string name)
    {
        public string Name { get; } = name;
        public void Msg(string text) => Console.Out.WriteLine($"[{Name}] {text}");
        public void Warning(string text) => Console.Out.WriteLine($"[{Name}] [Warning] {text}");
        public void Error(string text) => Console.Out.WriteLine($"[{Name}] [Error] {text}");
    }
}

public abstract class MelonBase
{
    /// <summary>Every loaded mod; the host adds to it and clears it for a fresh start.</summary>
    public static List<MelonBase> RegisteredMelons { get; } = new();

    MelonInfoAttribute _info;
    MelonLogger.Instance _logger;
    /// <summary>Defaults to the MelonInfo attribute of the mod's assembly; the host may set it.</summary>
    public MelonInfoAttribute Info
    {
        get => _info ??= GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>() ?? new(GetType(), GetType().Name, "0", "");
        set => _info = value;
    }
    /// <summary>Defaults to a logger named after Info.Name; the host may set it.</summary>
    public MelonLogger.Instance LoggerInstance
    {
        get => _logger ??= new(Info.Name);
        set => _logger = value;
    }

    public virtual void OnInitializeMelon() { }
    public virtual void OnDeinitializeMelon() { }
}

public abstract class MelonMod : MelonBase
{
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
}
