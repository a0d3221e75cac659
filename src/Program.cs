/*
 * Downloads two runtime zips and a WebView2 cab next to the executable, skipping any piece whose
 * target folder already exists, then unpacks them. unzip writes both zips into a shared
 * soarlibTemp folder. uncab expands the cab through cmd, then moves soarlibTemp into soarlib and
 * deletes the archives. Every helper builds its paths from currentDir, so Main must set it first.
 * A failed download, an entry path outside the target or a nonzero cmd exit throws and ends the
 * run.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Configuration;

namespace Selvolio
{
    class Program
    {
        /// <summary>
        /// Folder of the entry assembly, set at the start of Main and used by every helper to build
        /// its paths.
        /// </summary>
        static string currentDir;
        
        static void Main(string[] args)
        {
            currentDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            // An appSettings key of the same name overrides each URL, and a missing key falls back
            // to the built-in address through ??.
            string CommonNetFrameworkHttpUrl = ConfigurationManager.AppSettings["CommonNetFrameworkHttpUrl"] ?? "https://dotnetcli.azureedge.net/dotnet/Runtime/7.0.3/dotnet-runtime-7.0.3-win-x86.zip";
            string DesktopNetFrameworkHttpUrl = ConfigurationManager.AppSettings["DesktopNetFrameworkHttpUrl"] ?? "https://dotnetcli.azureedge.net/dotnet/WindowsDesktop/7.0.3/windowsdesktop-runtime-7.0.3-win-x86.zip";
            string WebViewFrameworkHttpUrl = ConfigurationManager.AppSettings["WebViewFrameworkHttpUrl"] ?? "https://msedge.sf.dl.delivery.mp.microsoft.com/filestreamingservice/files/072d6e58-f723-466f-93af-73feb9f5938c/Microsoft.WebView2.FixedVersionRuntime.123.0.2420.81.x86.cab";

            // uncab later deletes these files by name, the zips through the soarlib?.zip pattern.
            string CommonNetFrameworkZipPath = currentDir + "\\soarlib1.zip";
            string DesktopNetFrameworkZipPath = currentDir + "\\soarlib2.zip";
            string WebViewFrameworkCabPath = currentDir + "\\soarlib3.cab";

            Console.WriteLine("下載(1/3)");
            // A runtime is fetched only when its folder under soarlib is missing, so a rerun after
            // a full install downloads nothing.
            if (!Directory.Exists(currentDir + "\\soarlib\\shared\\Microsoft.NETCore.App"))
            {
                DownloadHttpFile(CommonNetFrameworkHttpUrl, CommonNetFrameworkZipPath);
            }
            Console.WriteLine("下載(2/3)");
            if (!Directory.Exists(currentDir + "\\soarlib\\shared\\Microsoft.WindowsDesktop.App"))
            {
                DownloadHttpFile(DesktopNetFrameworkHttpUrl, DesktopNetFrameworkZipPath);
            }
            Console.WriteLine("下載(3/3)");
            if (!Directory.Exists(currentDir + "\\WebView2"))
            {
                DownloadHttpFile(WebViewFrameworkHttpUrl, WebViewFrameworkCabPath);
            }

            Console.WriteLine("解壓縮(1/3)");
            // This is the same test as the download step, and nothing in between creates these
            // folders, so a zip is unpacked exactly when it was downloaded above.
            if (!Directory.Exists(currentDir + "\\soarlib\\shared\\Microsoft.NETCore.App"))
            {
                unzip(CommonNetFrameworkZipPath);
            }
            Console.WriteLine("解壓縮(2/3)");
            if (!Directory.Exists(currentDir + "\\soarlib\\shared\\Microsoft.WindowsDesktop.App"))
            {
                unzip(DesktopNetFrameworkZipPath);
            }
            Console.WriteLine("解壓縮(3/3)");
            // uncab also moves soarlibTemp into soarlib, so it runs when a zip was unpacked as well.
            if (!Directory.Exists(currentDir + "\\WebView2") || Directory.Exists(currentDir + "\\soarlibTemp"))
            {
                uncab();
            }
            Console.WriteLine("完成");
        }
        #region 文件下载
        /// <summary>
        /// HTTP文件下载
        /// </summary>
        /// <param name="http_url">下载网址</param>
        /// <param name="save_url">保存位置</param>
        static void DownloadHttpFile(string http_url, string save_url)
        {
            WebResponse response = null;
            WebRequest request = WebRequest.Create(http_url);
            response = request.GetResponse();
            if (null == response) return;
            using (Stream net_stream = response.GetResponseStream())
            {
                using (Stream local_stream = new FileStream(save_url, FileMode.Create))
                {
                    // The buffer is 32 MiB (33554432 = 32 × 1024 × 1024), and the loop writes each
                    // chunk until Read returns 0 at the end of the stream.
                    byte[] bytes = new byte[33554432];
                    int read = net_stream.Read(bytes, 0, bytes.Length);
                    while (read > 0)
                    {
                        local_stream.Write(bytes, 0, read);
                        read = net_stream.Read(bytes, 0, bytes.Length);
                    }
                }
            }
            response.Close();
        }
        #endregion
        #region 压缩解压
        /// <summary>
        /// 解压 .zip
        /// </summary>
        /// <param name="path"></param>
        static void unzip(string path)
        {
            string targetDir = currentDir + "\\soarlibTemp";
            // Both zips extract into the same soarlibTemp folder. The second extraction adds
            // its files beside those of the first and overwrites the ones they share.
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Each entry resolves under soarlibTemp, so shared/x.dll becomes
                    // currentDir\soarlibTemp\shared\x.dll, while ../x.dll resolves outside it and
                    // the next line throws before that entry is written.
                    string file = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    // The separator added after targetDir stops a sibling such as soarlibTempX
                    // from passing the prefix test.
                    if (!file.StartsWith(Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Outside " + targetDir + ": " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // Folder entries have an empty Name and only get the folder created above,
                    // while file entries are extracted with overwrite on.
                    if (entry.Name != "") entry.ExtractToFile(file, true);
                }
            }
        }

        /// <summary>
        /// 解压 .cab
        /// </summary>
        static void uncab()
        {
            Process p = new Process();
            
            p.StartInfo.FileName = "cmd";
            p.StartInfo.WorkingDirectory = currentDir;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;
            // The command runs in currentDir, so the bare cab name resolves. The && chain expands
            // the cab, renames the extracted folder to WebView2 and deletes the cab, and each step
            // runs only if the previous one succeeded.
            p.StartInfo.Arguments = "/C expand soarlib3.cab -F:* \"" + currentDir + "\" && rename \"" + currentDir + "\\Microsoft.WebView2.FixedVersionRuntime.123.0.2420.81.x86\" WebView2 && del \"" + currentDir + "\\soarlib3.cab\"";
            // When WebView2 already exists this step is skipped, which lets Main call uncab only
            // to finish moving soarlibTemp.
            if (!Directory.Exists(currentDir + "\\WebView2"))
            {
                p.Start();
                p.WaitForExit();
                // A nonzero exit throws with the full command line, so the move below does not
                // run.
                if (p.ExitCode != 0) throw new Exception("cmd " + p.StartInfo.Arguments + " exited with " + p.ExitCode);
            }

            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;
            // This reuses the same Process object. It moves soarlibTemp to soarlib, the folder the
            // runtime checks look in, then deletes the zips, each step running only if the one
            // before it succeeded.
            p.StartInfo.Arguments = "/C xcopy \"" + currentDir + "\\soarlibTemp\" \"" + currentDir + "\\soarlib\" /E /I /Y /Q && rmdir /S /Q \"" + currentDir + "\\soarlibTemp\" && del \"" + currentDir + "\\soarlib?.zip\"";
            if (Directory.Exists(currentDir + "\\soarlibTemp"))
            {
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("cmd " + p.StartInfo.Arguments + " exited with " + p.ExitCode);
            }
        }

        #endregion
    }
}
