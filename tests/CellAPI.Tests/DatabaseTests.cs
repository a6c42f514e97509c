/*
 * Checks that GetDatabaseAsync("cas") downloads the list found at the CELL_SIGNATURE_URL address,
 * writes it to a file named signature.cas and returns that name. It also checks that the "txt"
 * extension gives null. A local HttpListener on a free loopback port answers the download.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CellAPI.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task GetDatabaseAsync_WritesServedListToSignatureFile()
        {
            // Binding to port 0 lets the OS pick a free port, and stopping the probe releases that
            // port so the HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            const string list = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad\n";
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers exactly one request with the list and then closes the response.
            Task serve = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(list));
                context.Response.Close();
            });

            Environment.SetEnvironmentVariable("CELL_SIGNATURE_URL", $"http://127.0.0.1:{port}/signature.cas");
            Task<string> download = CellAPI.Database.Database.GetDatabaseAsync("cas");
            // Confirms the download does not finish synchronously.
            Assert.False(download.IsCompleted);
            Assert.Equal("signature.cas", await download);
            await serve;
            Assert.Equal(list, File.ReadAllText("signature.cas"));
            Assert.Null(await CellAPI.Database.Database.GetDatabaseAsync("txt"));
        }
    }
}
