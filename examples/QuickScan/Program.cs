// Example: scans one folder with CellAPI as Cell AV's scan does, and prints the hits it would list.
using System;
using System.IO;
using System.Linq;
using CellAPI.Database;
using CellAPI.Detection;

// Exit code 1 for a wrong argument count, 0 after a completed scan.
if (args.Length != 1)
{
    Console.WriteLine("usage: QuickScan <folder>");
    return 1;
}

string sha256Files = await Database.GetDatabaseAsync("cas");
var signatureList = File.ReadAllLines(sha256Files).ToList();

// Unlike the window's walk, an inaccessible directory ends the loop with an exception.
foreach (var file in Directory.EnumerateFiles(args[0], "*", SearchOption.AllDirectories))
{
    if (Signature.ParseFile(file, signatureList) != null)
        Console.WriteLine($"[SIGNATURE] {file}");

    Signatures heuristicResult = Heuristic.Analyze(file);
    // Prints every non-null heuristic result, without the Microsoft-signer check or the Id > 0
    // test the window applies.
    if (heuristicResult != null)
        Console.WriteLine($"[HEURISTIC.AI.{heuristicResult.Id}/100] {file}");
}

Console.WriteLine($"Loaded {signatureList.Count} signatures.");
return 0;
