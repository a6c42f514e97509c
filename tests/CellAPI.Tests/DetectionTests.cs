/*
 * Tests signature matching and heuristic scoring against small files in a temporary folder that
 * each test instance creates and Dispose deletes. WriteFile makes zero-filled files of a chosen
 * size under that folder. Score reads only the threat level from a rule set, so the size bands,
 * hidden-file bonus, path rules and running-process bonus can be checked as exact points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CellAPI.Detection;
using CellAPI.Detection.HeuristicEngine;
using Xunit;

namespace CellAPI.Tests
{
    public class DetectionTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("cellav").FullName;

        public void Dispose() => Directory.Delete(root, true);

        private string WriteFile(string relativePath, int size)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        private static int Score(HeuristicRuleSet rules, string path) => rules.calculateThreatLevel(new FileInfo(path)).ThreatLevel;

        [Fact]
        public void ParseFile_ReportsOnlyListedHashes()
        {
            string listed = Path.Combine(root, "abc.bin");
            File.WriteAllText(listed, "abc");
            var hashes = new List<string> { "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad" };

            Assert.Equal("https://www.virustotal.com/gui/file/" + hashes[0], Signature.ParseFile(listed, hashes));
            // Opening the file with FileShare.None would throw if ParseFile had left it open.
            using (new FileStream(listed, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            Assert.Null(Signature.ParseFile(WriteFile("other.bin", 3), hashes));
            // A missing path yields null rather than an exception.
            Assert.Null(Signature.ParseFile(Path.Combine(root, "missing.bin"), hashes));
        }

        [Fact]
        public void Analyze_FlagsScannableFilesScoringSeventyOrMore()
        {
            string suspicious = WriteFile(Path.Combine("new folder", ".stub", "server.exe"), 1024);

            Signatures result = Heuristic.Analyze(suspicious);
            Assert.Equal("HEURISTIC", result.Definition);
            Assert.Equal(Score(Heuristic.Rules, suspicious), result.Id);
            Assert.True(result.Id >= 70);

            // The .txt file sits in the same folders but is not flagged, and tool.exe outside
            // those folders stays below 70.
            Assert.Null(Heuristic.Analyze(WriteFile(Path.Combine("new folder", ".stub", "server.txt"), 1024)));
            Assert.Null(Heuristic.Analyze(WriteFile(Path.Combine("plain", "tool.exe"), 1024)));
        }

        [Fact]
        public void calculateThreatLevel_AddsPathRulesHiddenFileAndSizeBands()
        {
            var noRules = new HeuristicRuleSet(false, new List<string>());
            // With an empty rule list, points come only from size: 1 KB gives 15, 200 KB gives 10,
            // 400 KB gives 5 and 600 KB gives none. A 600 KB file whose name starts with a dot
            // therefore shows the hidden-file bonus of 15 on its own.
            Assert.Equal(15, Score(noRules, WriteFile("a.bin", 1024)));
            Assert.Equal(10, Score(noRules, WriteFile("b.bin", 200 * 1024)));
            Assert.Equal(5, Score(noRules, WriteFile("c.bin", 400 * 1024)));
            Assert.Equal(0, Score(noRules, WriteFile("d.bin", 600 * 1024)));
            Assert.Equal(15, Score(noRules, WriteFile(".hidden.bin", 600 * 1024)));

            // The default rules match this mixed-case path, giving 45 with no size points.
            Assert.Equal(45, Score(new HeuristicRuleSet(), WriteFile(Path.Combine("New Folder", "STUB", "Server.exe"), 600 * 1024)));

            // A custom list replaces the defaults: "payload" in the name adds 15, while the stub
            // and server.exe path adds nothing.
            var ownRules = new HeuristicRuleSet(false, new List<string> { "payload" });
            Assert.Equal(15, Score(ownRules, WriteFile("payload.bin", 600 * 1024)));
            Assert.Equal(0, Score(ownRules, WriteFile(Path.Combine("stub", "server.exe"), 600 * 1024)));
        }

        [Fact]
        public void calculateThreatLevel_AddsRunningProcess()
        {
            string program = Path.Combine(root, "sleep");
            File.Copy("/bin/sleep", program);
            var rules = new HeuristicRuleSet(false, new List<string>());
            // Scored before the process starts, as the baseline.
            int idle = Score(rules, program);

            using (Process process = Process.Start(program, "30"))
            {
                try
                {
                    // While the copy runs, the analysis reports its process id and adds 15 to the
                    // idle score.
                    Analysis running = rules.calculateThreatLevel(new FileInfo(program));
                    Assert.Equal(process.Id, running.ProcessId);
                    Assert.Equal(idle + 15, running.ThreatLevel);
                }
                finally
                {
                    // Ends the 30-second sleep and waits for it, so no process outlives the test.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
