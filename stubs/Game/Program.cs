// Stand-in for the LIMIAR game (Limiar.exe), which cannot be had here. It only shows which
// install the launcher started and which server online.cfg points it at.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Game
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            Console.WriteLine(File.ReadLines("online.cfg").First(line => line.StartsWith("url=")));
        }
    }
}
