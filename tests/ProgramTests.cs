/*
 * Runs the built Program.exe under mono in a fresh temp folder, against a loopback HTTP server
 * that serves files from stubs/cdn. The tests then check the printed progress lines, which files
 * were requested and in what order, and what the folder holds afterwards. Call NewFolder first to
 * create the folder. Any folders passed to it already exist when the program starts. Run then
 * writes the config next to the copied exe and must come before Names is used to inspect the
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Selvolio.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// AppContext.BaseDirectory ends in a separator, so four ".." steps climb from the test
        /// output folder to the folder holding src and stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// These seven lines are expected on every successful run, including runs that download
        /// nothing.
        /// </summary>
        static readonly string[] ProgressLines = { "下載(1/3)", "下載(2/3)", "下載(3/3)", "解壓縮(1/3)", "解壓縮(2/3)", "解壓縮(3/3)", "完成" };
        /// <summary>
        /// This array is kept in ordinal order to match Names. Any extra entry left after a run,
        /// such as an archive that was not removed, makes the comparison fail.
        /// </summary>
        static readonly string[] Installed = { "Program.exe", "Program.exe.config", "WebView2", "soarlib" };

        // Copies Program.exe into a fresh folder, as the program works in its own exe's folder.
        static string NewFolder(params string[] folders)
        {
            // A random name keeps each test in its own folder.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/Program.exe"), Path.Combine(dir, "Program.exe"));
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(dir, folder));
            }
            return dir;
        }

        static string[] Names(string dir)
        {
            // Sorting ordinally makes the result independent of the filesystem's enumeration order
            // and of culture.
            return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        // Serves stubs/cdn from a loopback port, points the copied exe's config at it (asking for
        // the file served instead of the archive given), and runs the exe under mono with the
        // stand-in cmd first on PATH. Returns what it printed and asked for.
        static (string[] Output, string[] Asked) Run(string dir, string archive = null, string served = null, int exitCode = 0)
        {
            // Port 0 lets the OS pick a free port. The probe is stopped again so that HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var asked = new ConcurrentQueue<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Each request's name is queued before its bytes are written, so Asked records
                // every request in arrival order.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // With the leading slash removed, the URL path is the file name under
                        // stubs/cdn.
                        string name = context.Request.Url.AbsolutePath.TrimStart('/');
                        asked.Enqueue(name);
                        context.Response.OutputStream.Write(File.ReadAllBytes(Path.Combine(Root, "stubs/cdn", name)));
                        context.Response.Close();
                    }
                });
                string config = File.ReadAllText(Path.Combine(Root, "stubs/Program.exe.config"));
                // The program is pointed at the served file for this entry. In the first theory
                // row, the desktop runtime entry fetches the cab, that download cannot be
                // unpacked, and soarlib2.zip is left in the folder.
                if (archive != null) config = config.Replace(archive, served);
                // The stub config's fixed address is replaced by the port chosen above.
                File.WriteAllText(Path.Combine(dir, "Program.exe.config"), config.Replace("http://127.0.0.1:8000/", url));

                var start = new ProcessStartInfo("mono", "Program.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
                // MONO_IOMAP=all lets mono resolve paths with backslashes or differing case.
                start.Environment["MONO_IOMAP"] = "all";
                // This ensures the non-ASCII progress lines are written as UTF-8.
                start.Environment["LANG"] = "C.UTF-8";
                // Putting stubs first on PATH means commands the program runs are found there
                // before any system copy.
                start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
                using (var process = Process.Start(start))
                {
                    // Reading starts before waiting so that a full output pipe cannot block the
                    // process from exiting.
                    var output = process.StandardOutput.ReadToEndAsync();
                    Assert.True(process.WaitForExit(60000));
                    Assert.Equal(exitCode, process.ExitCode);
                    Assert.True(output.Wait(60000));
                    // RemoveEmptyEntries drops the empty piece after the final newline.
                    return (output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries), asked.ToArray());
                }
            }
        }

        [Fact]
        public void FirstRunInstallsAllThreeRuntimes()
        {
            string dir = NewFolder();

            var (output, asked) = Run(dir);

            Assert.Equal(ProgressLines, output);
            Assert.Equal(new[] { "dotnet-runtime-7.0.3-win-x86.zip", "windowsdesktop-runtime-7.0.3-win-x86.zip", "Microsoft.WebView2.FixedVersionRuntime.123.0.2420.81.x86.cab" }, asked);
            Assert.Equal(Installed, Names(dir));
            Assert.True(File.Exists(Path.Combine(dir, "soarlib/dotnet.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "soarlib/shared/Microsoft.NETCore.App/7.0.3/System.Private.CoreLib.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "soarlib/shared/Microsoft.WindowsDesktop.App/7.0.3/PresentationFramework.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "WebView2/msedgewebview2.exe")));
        }

        [Fact]
        public void RerunDownloadsAndUnpacksNothingAlreadyThere()
        {
            // All three target folders already exist, so the program must request nothing yet
            // still print every progress line.
            string dir = NewFolder("soarlib/shared/Microsoft.NETCore.App", "soarlib/shared/Microsoft.WindowsDesktop.App", "WebView2");

            var (output, asked) = Run(dir);

            Assert.Equal(ProgressLines, output);
            Assert.Empty(asked);
            Assert.Equal(Installed, Names(dir));
        }

        [Fact]
        public void EachArchiveIsDownloadedOnlyWhenItsFolderIsMissing()
        {
            // Only the desktop runtime folder is missing, so only its archive should be fetched.
            string dir = NewFolder("soarlib/shared/Microsoft.NETCore.App", "WebView2");

            Assert.Equal(new[] { "windowsdesktop-runtime-7.0.3-win-x86.zip" }, Run(dir).Asked);
            Assert.Equal(Installed, Names(dir));
        }

        [Theory]
        [InlineData("windowsdesktop-runtime-7.0.3-win-x86.zip", "Microsoft.WebView2.FixedVersionRuntime.123.0.2420.81.x86.cab", "soarlib2.zip")]
        [InlineData("Microsoft.WebView2.FixedVersionRuntime.123.0.2420.81.x86.cab", "windowsdesktop-runtime-7.0.3-win-x86.zip", "soarlib3.cab")]
        public void AnArchiveThatCannotBeUnpackedFailsTheRunAndIsKept(string archive, string served, string kept)
        {
            string dir = NewFolder();

            // A failed unpack must end with exit code 1 and without the final progress line.
            Assert.DoesNotContain("完成", Run(dir, archive, served, 1).Output);
            Assert.True(File.Exists(Path.Combine(dir, kept)));
        }
    }
}
