namespace RdpApp;

internal static class Program
{
    private const string Usage = "usage: RdpApp <signaling-url> <peer-id> [--offer] [--turn <url> <user> <password>]";

    internal static async Task<int> Main(string[] args)
    {
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
