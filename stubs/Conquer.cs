// Stand-in for the game client (Conquer.exe), which can't be had here: no window, no game.
// It appends one line with its arguments and working directory to started.log in its working
// directory, prints the same, and exits 0.
using System;
using System.IO;

internal static class Conquer
{
    private static int Main(string[] args)
    {
        string line = string.Join(" ", args) + "|" + Environment.CurrentDirectory;
        File.AppendAllText("started.log", line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
