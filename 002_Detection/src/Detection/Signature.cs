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
                FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                string fileHash = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLower();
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
