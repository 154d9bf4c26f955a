// The host program: starts the mod in the stand-in world and reads one command a line from
// standard input (see README). "help" lists the commands.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Interpreter(args, Console.Out);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!host.Execute(line)) return 0;
            host.Execute("quit");
            return 0;
        }
    }
}
