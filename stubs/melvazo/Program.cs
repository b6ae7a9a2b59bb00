using System;
using System.IO;

/// <summary>
/// Stand-in for melvazo.exe, the maker's IPTV app, which is not part of this project.
/// It only reports that the launcher started it, and where.
/// </summary>
internal class Program
{
    private static void Main()
    {
        Console.WriteLine("melvazo started in " + Directory.GetCurrentDirectory());
    }
}
