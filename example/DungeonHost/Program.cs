// The start: builds the world (DungeonHostWorld), enters the dungeon with the seed given as the one argument,
// steps frames until generation has finished, and prints the generation data file that the code writes.
using System;
using System.IO;

namespace ELLEDEX.DungeonHost
{
    public static class Program
    {
        public static int Main(string[] _arArgs)
        {
            string strSeed = _arArgs.Length > 0 ? _arArgs[0] : "1234";
            string strDataPath = Path.Combine(Path.GetTempPath(), "ELLEDEX-DungeonHost");

            DungeonHostWorld world = DungeonHostWorld.Create(strDataPath);
            world.EnterDungeon(strSeed);

            string strFile = world.strLatestGenerationDataFile();

            if (strFile == null)
            {
                Console.Error.WriteLine("No generation data was written.");
                return 1;
            }

            Console.WriteLine(File.ReadAllText(strFile));
            return 0;
        }
    }
}
