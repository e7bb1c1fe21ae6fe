/*
 * Runs InstallUtil.exe from the test output folder with a target directory and an installer
 * assembly, under a fresh temporary HOME, then reads the acad.lsp that appears under that home's
 * AutoCAD support folder. The theory installs twice. The first install is on a clean home and must
 * leave exactly the loading line. The second install follows wrapping that line in other Lisp
 * text, and must keep those lines in order, move the loading line to the end and not duplicate it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CyvoZa.Tests
{
    /// <summary>Jobs 13 and 14: each installer, run by the InstallUtil stand-in, leaves one loading line in acad.lsp.</summary>
    public class InstallerTests
    {
        private static string Install(string home, string installer)
        {
            // Under the usual argument rules, two backslashes before the closing quote give one
            // backslash, so the value ends in "Bees\" and the quote still closes it.
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtil.exe"), $"\"/targetdir=C:\\Program Files\\Bees\\\\\" {installer}")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["HOME"] = home;
            // With XDG_CONFIG_HOME removed, the config folder falls back to HOME/.config, which is
            // where the test looks for acad.lsp.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A non-zero exit fails the test before any file is read.
                Assert.Equal(0, process.ExitCode);
            }
            return home;
        }

        private static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"))).FullName;

        [Theory]
        [InlineData("AutoCadPluginInstaller2019.dll", "AutoCAD 2019/R23.0", "(defun c:loadbees () (vl-cmdf \"_.NETLOAD\" \"C:\\\\Program Files\\\\Bees\\\\CyvoZa.dll\")(princ))")]
        [InlineData("AutoCadPluginInstaller2024.dll", "AutoCAD 2024/R24.3", "(command \"NETLOAD\" \"C:\\\\Program Files\\\\Bees\\\\CyvoZa.dll\")")]
        public void InstallWritesOneLoadingLineAndKeepsTheOthers(string installer, string version, string loadingLine)
        {
            string home = NewHome();
            string lsp = Path.Combine(home, ".config/Autodesk", version, "chs/Support/acad.lsp");
            Install(home, installer);
            Assert.Equal(new[] { loadingLine }, File.ReadAllLines(lsp));
            // A first byte of '(' shows that nothing, such as a byte-order mark, precedes the
            // loading line.
            Assert.Equal((byte)'(', File.ReadAllBytes(lsp)[0]);

            // The non-ASCII comment line checks that text the installer did not write survives a
            // rewrite byte for byte.
            File.WriteAllText(lsp, ";; 用户的设置\n(setq a 1)\n" + File.ReadAllText(lsp) + "\n(setq b 2)\n");
            Install(home, installer);
            Assert.Equal(new[] { ";; 用户的设置", "(setq a 1)", "(setq b 2)", loadingLine }, File.ReadAllLines(lsp));
            Assert.Equal((byte)';', File.ReadAllBytes(lsp)[0]);
        }
    }
}
