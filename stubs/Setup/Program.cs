// Stand-in for the Lannolia Edit installer: prints the arguments it was started with.
class Program
{
    static void Main(string[] args) => System.Console.WriteLine("LannoliaEditSetup started with: " + string.Join(" ", args));
}
