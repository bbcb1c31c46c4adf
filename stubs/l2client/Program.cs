// Stand-in for the game client, a whole game engine that can't run here: it only writes the
// arguments it was started with, one a line, then its working directory, to run.txt in its folder.
using System;
using System.IO;
using System.Linq;

class Program
{
    static void Main(string[] args)
    {
        // The folder of the path it was started by (with MONO_IOMAP, backslashes separate too).
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "run.txt"),
            args.Concat(new[] { Environment.CurrentDirectory }));
    }
}
