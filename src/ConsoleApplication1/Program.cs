/*
 * Console entry point: it checks that the chosen command has enough arguments and passes them to
 * JPK.jpk_read or JPK.jpk_prepare. Those methods set fileOut, and JPK.writeJPK prints its
 * serialized result through write.
 */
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
            // At least two arguments, and as many as the command reads: three for "jpk_read", five
            // for "jpk_prepare".
            if (args.Length < 2 || (args[0] == "jpk_read" && args.Length < 3) || (args[0] == "jpk_prepare" && args.Length < 5))
            {
                Console.WriteLine("You must specify arguments");
            }
            else
            {
                // A first argument other than the two commands passes the count check but is then
                // ignored, and nothing is printed.
                string jpk = args[0];
                if (jpk == "jpk_read")
                {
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

        public static void readLine()
        {
            string line = Console.ReadLine();
            Console.WriteLine(line);
        }

        public static void writeLine(string line)
        {
            Console.WriteLine(line);
        }

        /// <summary>
        /// No newline is added, so the XML that writeJPK prints ends without a line break.
        /// </summary>
        public static void write(string line)
        {
            Console.Write(line);
        }
    }
}
