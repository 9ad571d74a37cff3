// Stand-in for the SPICE viewer spicy.exe: prints the arguments it was started with, one a line.
using System;

static class Spicy
{
    static void Main(string[] args)
    {
        foreach (string arg in args)
            Console.WriteLine(arg);
    }
}
