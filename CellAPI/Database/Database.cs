/*
 * Downloads a signature file into the working directory and returns its relative file name when
 * the extension is "cas". Any other extension gets null and nothing is downloaded.
 */
using CellAPI.Scanning;
using System;
using System.Net;
using System.Threading.Tasks;

namespace CellAPI.Database
{
    public class Database
    {
        public static async Task<string> GetDatabaseAsync(string ext)
        {
            if (ext == "cas")
            {
                using (WebClient databaseDownloader = new WebClient())
                {
                    // When the environment variable is unset, the built-in default address is
                    // used.
                    var url = Environment.GetEnvironmentVariable("CELL_SIGNATURE_URL") ?? "https://signatures.example/signature.cas";
                    await databaseDownloader.DownloadFileTaskAsync(url, "signature.cas");
                }
                return "signature.cas";
            }



            return null;
        }


    }
}
