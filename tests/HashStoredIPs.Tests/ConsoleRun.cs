using System;
using System.IO;
using Xunit;

// Program.Main writes to the global console, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.Tools.HashStoredIPs.Tests
{
    /// <summary>
    /// Runs the tool as a user does, with an empty standard input, and returns its exit code and output.
    /// </summary>
    internal static class ConsoleRun
    {
        public static (int ExitCode, string Output) Start(params string[] args)
        {
            var output = new StringWriter();
            var oldOut = Console.Out;
            var oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(string.Empty));
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
        }
    }
}
