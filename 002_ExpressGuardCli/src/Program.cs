/*
 * Runs the command-line app on the console streams and blocks until it returns the process exit
 * code.
 */
namespace ExpressGuard.Cli;

internal static class Program
{
    private static int Main(string[] args) => CliApp.RunAsync(args, Console.Out, Console.Error).GetAwaiter().GetResult();
}
