/*
 * Starts the program by handing control to Main.Run on an STA thread.
 */
using System;

namespace UniversalIndexer
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            UniversalIndexer.Main.Run();
        }
    }
}
