// STAND-IN: starts the stand-in Crestron Home processor (see CrestronHomeProcessor.cs) on 127.0.0.1.
using System;
using System.IO;

namespace CrestronHomeProcessor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CrestronHomeProcessor PORT TOKEN [HOMEFILE]");
                return 2;
            }

            string home = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "home.json");

            using (var processor = new Processor(int.Parse(args[0]), args[1], home))
            {
                processor.Start();

                Console.WriteLine($"Crestron Home stand-in on http://127.0.0.1:{args[0]}/VirtualControl - Enter stops it");

                // With no console to read from, it runs until it is killed.
                if (Console.ReadLine() == null)
                {
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
            }

            return 0;
        }
    }
}
