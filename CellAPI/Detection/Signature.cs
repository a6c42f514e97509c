/*
 * Hashes a file with SHA-256 and writes the hash as lowercase hex without dashes. If the list
 * contains that hash, it returns a lookup URL built from the hash; otherwise it returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CellAPI.Detection
{
    public class Signature
    {

        public static string ParseFile(string filePath, List<string> sha256Hashes)
        {
            try
            {
                using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using SHA256 sha256 = SHA256.Create();

                string fileHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLower();
                // List entries must be lowercase hex with no separators to match, because Contains
                // compares strings exactly.
                if (sha256Hashes.Contains(fileHash))
                {
                    return "https://www.virustotal.com/gui/file/" + fileHash;
                }
                else { return null; }

            } catch (Exception)
            {
                return null;
            }
            
        }

      
    }
}
