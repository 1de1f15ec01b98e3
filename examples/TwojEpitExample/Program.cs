using System;
using telviRio;

namespace TwojEpitExample
{
    /// <summary>
    /// Starts the TwojEpit screen, which waits for one client on the port given as the first
    /// argument.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            new TwojEpit().StartServer(int.Parse(args[0]));
        }
    }
}
