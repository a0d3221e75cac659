using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Selvolio.Tests
{
    public class ProgramTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string[] ProgressLines = { "下載(1/3)", "下載(2/3)", "下載(3/3)", "解壓縮(1/3)", "解壓縮(2/3)", "解壓縮(3/3)", "完成" };

        // Copies Program.exe into a fresh folder, as the program works in its own exe's folder.
        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/Program.exe"), Path.Combine(dir, "Program.exe"));
            return dir;
        }

        static string[] Run(string dir)
        {
            var start = new ProcessStartInfo("mono", "Program.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["LANG"] = "C.UTF-8";
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.True(output.Wait(60000));
                return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void RerunDownloadsAndUnpacksNothingAlreadyThere()
        {
            string dir = NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "soarlib/shared/Microsoft.NETCore.App"));
            Directory.CreateDirectory(Path.Combine(dir, "soarlib/shared/Microsoft.WindowsDesktop.App"));
            Directory.CreateDirectory(Path.Combine(dir, "WebView2"));

            Assert.Equal(ProgressLines, Run(dir));
            Assert.Empty(Directory.GetFiles(dir, "soarlib*"));
            Assert.False(Directory.Exists(Path.Combine(dir, "soarlibTemp")));
        }
    }
}
