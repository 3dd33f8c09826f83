using System;

namespace CyriVex.Host
{
    /// <summary>
    /// The start: `dotnet run --project host -- [--root DIR]`, then one line at a time on standard input
    /// until EOF or `:quit`.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string root = "./run/BepInEx";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--root")
                {
                    root = args[i + 1];
                }
            }

            HostSession session = HostSession.Start(root);
            string line;
            while ((line = System.Console.In.ReadLine()) != null && session.Execute(line))
            {
            }

            session.Shutdown();
            return 0;
        }
    }
}
