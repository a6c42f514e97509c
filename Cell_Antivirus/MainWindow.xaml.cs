/*
 * Runs on-demand file scans from a borderless window: Quick Scan takes one folder the user picks,
 * and Full Scan takes two fixed roots. StartScanAsync disables both buttons, loads the signature
 * lines into the shared signatureList, then runs one thread-pool task per root. For each root,
 * ScanDirectory collects every reachable file and scans each file on its own task. ScanFile
 * reports a signature hit, and it reports a heuristic hit only when the file is not
 * Microsoft-signed. All UI writes go through Dispatcher.Invoke, and findings are added to the
 * ListBox hosted inside ResultBox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using CellAPI.Database;
using CellAPI.Detection;

namespace Cell_Antivirus
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled by StartScanAsync before any ScanFile task starts, then read concurrently by
        /// every ScanFile task; it is reloaded from disk on each scan.
        /// </summary>
        private List<string> signatureList;
        /// <summary>
        /// Relative path, so it resolves against the process's current directory; each line, blank
        /// ones included, becomes one list entry.
        /// </summary>
        private string sha256Files = "signature.cas";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shutdown ends the whole application, not only this window.
        /// </summary>
        private void CloseApp(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Async void because it is an event handler; StartScanAsync catches its own exceptions, so
        /// nothing escapes here.
        /// </summary>
        private async void QuickScan(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            var result = dlg.ShowDialog();
            // Both a cancelled dialog and an empty selection fall through to the cancelled
            // message.
            if (result == System.Windows.Forms.DialogResult.OK &&
                !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                string selectedFolder = dlg.SelectedPath;
                // Quick scan uses selected folder
                await StartScanAsync(new List<string> { selectedFolder }, "Quick Scan");
            }
            else
            {
                Dispatcher.Invoke(() =>
                    ScanResultsItem.Content = "Quick Scan cancelled.");
            }
        }

        /// <summary>
        /// Each of the two roots becomes its own concurrent task in StartScanAsync.
        /// </summary>
        private async void FullScan(object sender, RoutedEventArgs e)
        {
            // Full scan: Users and ProgramData
            var paths = new List<string>
            {
                @"C:\Users",
                @"C:\ProgramData"
            };
            await StartScanAsync(paths, "Full Scan");
        }

        // Recursively enumerates files safely, skipping inaccessible directories
        private static IEnumerable<string> SafeEnumerateFiles(string root, string searchPattern, bool searchAllDirectories)
        {
            // Breadth-first with a queue instead of recursion, yielded lazily. Example: root A
            // with subfolders B and C yields A's files, then B's, then C's. A folder that cannot
            // be read contributes nothing, but the walk continues.
            var dirs = new Queue<string>();
            dirs.Enqueue(root);

            while (dirs.Count > 0)
            {
                string currentDir = dirs.Dequeue();

                IEnumerable<string> files = Enumerable.Empty<string>();
                IEnumerable<string> subDirs = Enumerable.Empty<string>();

                try { files = Directory.EnumerateFiles(currentDir, searchPattern); }
                catch { /* Access denied or other issues, skip */ }

                foreach (var file in files)
                    yield return file;

                // When false, only the root folder's own files are yielded.
                if (searchAllDirectories)
                {
                    try { subDirs = Directory.EnumerateDirectories(currentDir); }
                    catch { /* Access denied or other issues, skip */ }

                    foreach (var dir in subDirs)
                        dirs.Enqueue(dir);
                }
            }
        }

        /// <summary>
        /// The early returns still run the finally block, so the buttons are re-enabled and the
        /// last-scan time is updated even when signatures are missing.
        /// </summary>
        private async Task StartScanAsync(IEnumerable<string> paths, string scanType)
        {
            // Disable buttons and show scanning state
            Dispatcher.Invoke(() =>
            {
                btnQuickScan.IsEnabled = false;
                btnFullScan.IsEnabled = false;
                ScanResultsItem.Content = $"Running {scanType}...";
            });

            try
            {
                // Awaited before the signatures are read; its result is not used here, and any
                // exception it throws lands in the catch below.
                await Database.GetDatabaseAsync("cas");

                // Load signatures
                if (!File.Exists(sha256Files))
                {
                    Dispatcher.Invoke(() => ScanResultsItem.Content = "Signature file not found.");
                    return;
                }

                // An empty file gives a count of 0, which stops the scan below.
                signatureList = File.ReadAllLines(sha256Files).ToList();
                if (signatureList.Count == 0)
                {
                    Dispatcher.Invoke(() => ScanResultsItem.Content = "Signature file is empty.");
                    return;
                }

                Dispatcher.Invoke(() =>
                    ScanResultsItem.Content = $"Loaded {signatureList.Count} signatures.");

                // Launch scans concurrently (one task per path)
                await Task.WhenAll(paths.Select(path => Task.Run(() => ScanDirectory(path))));

                // Reached only after every root task finishes; ScanDirectory traps its own errors,
                // so one failing root does not stop the others.
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"{scanType} Completed!");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"Error: {ex.Message}");
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    // Runs on every exit path: success, error, or early return.
                    LastScanTime.Content = $"Last Scan: {DateTime.Now}";
                    btnQuickScan.IsEnabled = true;
                    btnFullScan.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and blocks until all of its file tasks complete.
        /// </summary>
        private void ScanDirectory(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Dispatcher.Invoke(() => ScanResultsItem.Content = $"Directory not found: {directory}");
                    return;
                }

                Dispatcher.Invoke(() => ScanResultsItem.Content = $"Scanning directory: {directory}");

                // ToList walks the entire tree before any file is scanned, so every path under the
                // root is held in memory at once. Exceptions from ScanFile other than the three it
                // catches arrive here wrapped in an AggregateException from Wait.
                var files = SafeEnumerateFiles(directory, "*.*", true).ToList();

                // Scan files concurrently
                Task.WhenAll(files.Select(file => Task.Run(() => ScanFile(file)))).Wait();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"Error in directory {directory}: {ex.Message}");
            }
        }

        /// <summary>
        /// Many copies run at once; each Dispatcher.Invoke blocks its worker until the UI thread
        /// runs the delegate, so the status label shows whichever file updated it last.
        /// </summary>
        private void ScanFile(string file)
        {
            try
            {
                // The file may have vanished between enumeration and scanning.
                if (!File.Exists(file))
                {
                    Dispatcher.Invoke(() => ScanResultsItem.Content = $"File not found: {file}");
                    return;
                }

                // Signature detection
                string sigResult = Signature.ParseFile(file, signatureList);

                // Heuristic scoring
                Signatures heuristicResult = Heuristic.Analyze(file);

                // UI updates
                Dispatcher.Invoke(() =>
                {
                    ScanResultsItem.Content = "Scanning: " + file;
                });

                // Any non-null string from ParseFile counts as a signature hit.
                if (sigResult != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        var item = new ListBoxItem
                        {
                            Foreground = Brushes.IndianRed,
                            Content = $"[SIGNATURE] {file}"
                        };
                        // If ResultBox's child is not a ListBox, the finding is not displayed.
                        if (ResultBox.Child is System.Windows.Controls.ListBox lb)
                            lb.Items.Add(item);
                    });
                }

                // The && operator short-circuits, so the Microsoft check runs for every non-null
                // result before Id is tested. Example: Id 73 is shown as "[HEURISTIC.AI.73/100]
                // path".
                if (heuristicResult != null && !IsFileSignedByMicrosoft(file) && heuristicResult.Id > 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        var item = new ListBoxItem
                        {
                            Foreground = Brushes.IndianRed,
                            Content = $"[HEURISTIC.AI.{heuristicResult.Id}/100] {file}"
                        };
                        if (ResultBox.Child is System.Windows.Controls.ListBox lb)
                            lb.Items.Add(item);
                    });
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Exception types not listed here propagate to the Wait call in ScanDirectory.
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"Access denied: {file}");
            }
            catch (IOException)
            {
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"I/O error: {file}");
            }
            catch (Win32Exception)
            {
                Dispatcher.Invoke(() => ScanResultsItem.Content = $"Skipping file due to Win32 error: {file}");
            }
        }

        /// <summary>
        /// Returns true only when the Authenticode signature verifies, the chain builds with no
        /// errors ignored, and the leaf certificate's simple name is exactly "Microsoft
        /// Corporation". Any exception yields false.
        /// </summary>
        private static bool IsFileSignedByMicrosoft(string filePath)
        {
            try
            {
                if (!File.Exists(filePath) || !IsSignatureValid(filePath)) return false;
                // Extracting the certificate alone does not prove the file matches its signature;
                // the IsSignatureValid call above checks that.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                var cert2 = new X509Certificate2(cert);

                using (X509Chain chain = new X509Chain())
                {
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    if (!chain.Build(cert2)) return false;

                    // Element 0 is the end-entity (signing) certificate.
                    X509Certificate2 signer = chain.ChainElements[0].Certificate;
                    return string.Equals(
                        signer.GetNameInfo(X509NameType.SimpleName, false),
                        "Microsoft Corporation",
                        StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }

        // Verifies the file's embedded Authenticode signature against its contents (WinVerifyTrust)
        private static bool IsSignatureValid(string filePath)
        {
            // WinTrustData.pFile needs a native pointer, so the file info is marshaled into
            // unmanaged memory. The path string becomes a native allocation owned by that block,
            // which DestroyStructure frees before FreeHGlobal releases the block.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // dwUnionChoice 1 selects the file member pFile, dwUIChoice 2 suppresses any UI,
                // and a return of 0 means the file is trusted.
                var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO layout, because the
        /// struct is copied field by field into native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA layout; cbStruct must hold its marshaled size for the
        /// call to accept it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
