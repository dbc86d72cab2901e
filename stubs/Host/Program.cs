// Stand-in host's entry point: starts the mod in the stand-in level and reads commands from
// standard input, one a line, until quit or the end of the input.
namespace Host;

public static class Program
{
    public static void Main()
    {
        var session = new Session();
        Console.WriteLine(Session.Usage);
        string? line;
        while ((line = Console.ReadLine()) != null)
            if (!session.Run(line)) return;
        session.Quit();
    }
}
