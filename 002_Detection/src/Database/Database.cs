using CellAPI.Scanning;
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
                    var url = "https://signatures.example/signature.cas";
                    databaseDownloader.DownloadData(url);
                }
                return "signature.cas";
            }



            return null;
        }


    }
}
