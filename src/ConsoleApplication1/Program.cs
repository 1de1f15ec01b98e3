using telviRio;
using Ionic.Zip;
using System;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace ConsoleApplication1
{
    class Program
    {
        public static string fileOut;
        static void Main(string[] args)
        {
            // Two arguments are enough to pass this check, but "jpk_read" reads three and
            // "jpk_prepare" reads five, so fewer arguments throw IndexOutOfRangeException.
            if (args.Length < 2)
            {
                Console.WriteLine("You must specify arguments");
            }
            else
            {
                string jpk = args[0];
                if (jpk == "jpk_read")
                {
                    // fromCsv and schemaUrl keep their default values for this command.
                    JPK.jpk_read(args[1], args[2]);
                }
                else if (jpk == "jpk_prepare")
                {
                    JPK.jpk_prepare(args[1], args[2], args[3], args[4]);
                }
            }
        }

        public static void getPassword(string cardSn)
        {
        }

        public static void rl()
        {
            string line = Console.ReadLine();
            Console.WriteLine(line);
        }

        public static void wl(string line)
        {
            Console.WriteLine(line);
        }

        public static void wr(string line)
        {
            Console.Write(line);
        }
    }
}
