using Host;

namespace Crimson.Tests;

/// <summary>Starts the mod in the stand-in host (MelonLoader path, Harmony patches, stand-in level) in a fresh working folder, with the console captured.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly StringWriter Log = new();
    readonly TextWriter _console = Console.Out;
    protected Session Host = null!;
    protected CrimsonMod Mod => (CrimsonMod)Host.Mod;

    protected HostTest(bool start = true)
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("crimson").FullName;
        Console.SetOut(Log);
        if (start) Host = new Session();
    }

    public void Dispose()
    {
        Host?.Quit();
        Console.SetOut(_console);
    }
}
