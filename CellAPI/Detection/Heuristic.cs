/*
 * Filters a file by existence and by an executable-style extension, then asks the shared rule set
 * for a threat score. A score of 70 or more becomes a heuristic detection record; anything else
 * gives null.
 */
using CellAPI.Detection.HeuristicEngine;
using System;
using System.IO;

namespace CellAPI.Detection
{
    public static class Heuristic
    {
        /// <summary>
        /// Shared, mutable rule set used by every Analyze call, so replacing or changing it affects
        /// scoring for all callers.
        /// </summary>
        public static HeuristicRuleSet Rules = new HeuristicRuleSet();

        public static bool IsScannable(string filePath)
        {
            string[] exts = { ".exe", ".dll", ".sys", ".bat", ".scr", ".com", ".vbs", ".pif", ".cmd", ".js", ".msc", ".apk", ".ps1", ".jse", ".wsf" };

            // The extension keeps its leading dot and is lowercased, so "A.EXE" matches ".exe". A
            // path with no extension yields an empty string, which matches nothing.
            string ext = Path.GetExtension(filePath).ToLower();

            return Array.Exists(exts, exs => exs.Equals(ext));

        }



        public static Signatures Analyze(string filePath) 
        { 
            try
            {
                if (!File.Exists(filePath))
                    return null;

                if (!IsScannable(filePath))
                    return null;

                var file = new FileInfo(filePath);
                

                var scores = Rules.calculateThreatLevel(file).ThreatLevel;

                if (scores >= 70) {
                    // Id holds the score itself, so a score of 80 becomes Id 80.
                    return new Signatures() { DateFound = DateTime.Now.ToShortDateString(), Definition = "HEURISTIC", Id = scores };
                }

                return null;
            } catch (Exception)
            {
                return null;
            }
            
        }

    }

    public class Signatures
    {
        public string DateFound { get; set; }
        public string Definition { get; set; }
        public int Id { get; set; }
    }

   
}
