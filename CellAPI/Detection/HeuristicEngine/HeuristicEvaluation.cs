/*
 * Scores how suspicious a file looks by adding fixed points for independent signals. The signals
 * are: the path appearing in Run, RunOnce or Winlogon registry values; a running process started
 * from that same path; rule substrings in the path; the Hidden attribute on the file or its
 * folder; and small file size. calculateThreatLevel drives the work, calling isStartUp and
 * isRunning, which uses GetExecutablePath. It returns an Analysis holding the total together with
 * the matched process id and startup flag. The abstract base lets another scorer supply its own
 * calculateThreatLevel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CellAPI.Detection.HeuristicEngine
{
    public abstract class HeuristicEvaluation
    {

        public abstract Analysis calculateThreatLevel(FileInfo fileInfo);


    }

    public class HeuristicRuleSet : HeuristicEvaluation
    {
        public bool CheckStartup { get; set; } = true;
        /// <summary>
        /// Each rule is a substring tested case-insensitively against the full path, and each match
        /// adds its own 15 points. A path under \appdata\local\microsoft\ matches two rules and
        /// collects 30.
        /// </summary>
        public List<string> Rules = new List<string>();
        public HeuristicRuleSet()
        {
           
            CheckStartup = true;
            Rules = new List<string>();

            Rules.Add("\\appdata\\");
            Rules.Add("winlogon");
            Rules.Add("stub");
            Rules.Add("server.exe");
            Rules.Add("trojan.exe");
            Rules.Add("new folder");
            Rules.Add("\\appdata\\windows\\update");
            Rules.Add("\\appdata\\roaming\\microsoft\\windows");
            Rules.Add("\\appdata\\local\\microsoft\\");

            Rules.Add("explorer.exe");
            Rules.Add("svchost.exe");
            Rules.Add("scvhost.exe");



        }

        /// <summary>
        /// The list is stored as passed, so later changes the caller makes to it change the
        /// scoring.
        /// </summary>
        public HeuristicRuleSet(bool checkStartup, List<string> rules)
        {
            this.CheckStartup = checkStartup;
            this.Rules = rules;
        }


        /// <summary>
        /// Returns the text of the first registry value that contains the path, ignoring case, or
        /// an empty string if none does. For each location, the current-user key is read before the
        /// machine key.
        /// </summary>
        public string isStartUp(string filePath)
        {

            string[] locations =
            {
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon",
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce",
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
            };

          
            foreach (var loc in locations)
            {
                // An exception in either hive skips the rest of that location and moves on to the
                // next one, instead of ending the whole search.
                try
                {
                    var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(loc, true);

            
                    foreach (var valueName in key?.GetValueNames() ?? Array.Empty<string>())
                    {
                        // A value that is not a string becomes empty, and an empty value cannot
                        // contain a non-empty path.
                        var value = key.GetValue(valueName, string.Empty) as string ?? string.Empty;
                        if (value.ToLower().Contains(filePath.ToLower()))
                        {

                            return value;


                        }
                    }


                    var key2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(loc);

                    foreach (var valueName in key2.GetValueNames())
                    {
                        var value = key2.GetValue(valueName, string.Empty) as string ?? string.Empty;
                        if (value.ToLower().Contains(filePath.ToLower()))
                        {

                            return value;

                        }
                    }
                } catch (Exception)
                {
                    continue;
                }
                
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the id of the first process whose main module path equals the file path,
        /// ignoring case. It returns -1 when no process matches or when listing processes fails.
        /// </summary>
        public int isRunning(string filePath)
        {
            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string executablePath = GetExecutablePath(process);

                    if (filePath.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return process.Id;
                    }
                }

                // No matching processes found
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public string GetExecutablePath(Process process)
        {
            try
            {
                // A process whose module cannot be read gives null or empty, which never equals a
                // real file path.
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public override Analysis calculateThreatLevel(FileInfo fileInfo) 
        { 
            Analysis analysis = new Analysis() { fileInfo = fileInfo };

            int scores = 0;

            
            // With CheckStartup off, the registry is never read, so only the process and the other
            // signals can score.
            string startUpPath = CheckStartup ? isStartUp(fileInfo.FullName) : string.Empty;

            int pid = isRunning(fileInfo.FullName);

            // Being both in startup and running is worth 50 points, far more than the 15 that
            // either signal earns alone.
            if (startUpPath != string.Empty && pid != -1) { // both true

                scores += 50;
                analysis.isStartUp = true;
                analysis.ProcessId = pid;
            }
            else if (startUpPath != string.Empty)
            { // process not running but located in startup

                scores += 15;
                analysis.isStartUp = true;
            }
            else if (pid != -1) // located in process and not detected in startup
            {
                scores += 15; // suspicious but not enough to identify harmful if not that relevant in place.
                analysis.ProcessId = pid;
            }

            foreach (string location in Rules)
            {
                if (fileInfo.FullName.ToLower().Contains(location.ToLower()))
                {
                    scores += 15;
                }
            }

            // Check if the file is hidden
            if ((fileInfo.Attributes & FileAttributes.Hidden) != 0)
            {
                scores += 15;
            }

            // Check if the file is located in a hidden directory
            var directory = new DirectoryInfo(Path.GetDirectoryName(fileInfo.FullName));
            // The folder's Hidden flag scores separately from the file's, so a hidden file in a
            // hidden folder gets 30.
            if ((directory.Attributes & FileAttributes.Hidden) != 0)
            {
                scores += 15;
            }

            // Check the file size
            if (fileInfo.Length < 131072) // 0.125 MB
            {
                // The size tiers exclude one another. A 200,000-byte file lands in the second tier
                // and gets 10, and a file of 524,288 bytes or more adds nothing.
                scores += 15;
            }
            else if (fileInfo.Length < 262144) // 0.25 MB
            {
                scores += 10;
            }
            else if (fileInfo.Length < 524288) // 0.5 MB
            {

                scores += 5;
            }

         
            // For example, a 100 KB file that is running and in startup, located under
            // \appdata\roaming\microsoft\windows, matches two rules: 50 + 30 + 15 = 95. That is
            // above the threshold of 70 used by Analyze.
            analysis.ThreatLevel = scores;


            return analysis;


        }

    }

    /// <summary>
    /// Result of one scoring pass. ProcessId stays 0 and isStartUp stays false when those signals
    /// are absent.
    /// </summary>
    public class Analysis
    {
        public FileInfo fileInfo { get; set; }
        public int ThreatLevel { get; set; }
        public int ProcessId { get; set; }
        public bool isStartUp { get; set; }



    }
    
}
