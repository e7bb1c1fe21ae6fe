/*
 * After installation, writes an AutoLISP command into the AutoCAD 2019 user acad.lsp that NETLOADs
 * CyvoZa.dll from the install folder. The folder comes from the installer context's "targetdir"
 * parameter. Config normalizes that folder and escapes it for a LISP string, then either creates
 * acad.lsp or rewrites it without any earlier CyvoZa lines.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;

namespace AutoCadPluginInstaller
{
    [RunInstaller(true)]
    public class InstallerConfig : Installer
    {
        private IContainer components;

        public InstallerConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// base.OnAfterInstall raises AfterInstall, whose handler (wired in InitializeComponent)
        /// also calls Config. Because Config drops old CyvoZa lines first, running it twice still
        /// leaves one loader line.
        /// </summary>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            var targetdir = base.Context.Parameters["targetdir"];
            Config(targetdir);
        }

        private void InstallerConfig_AfterInstall(object sender, InstallEventArgs e)
        {
            var targetdir = base.Context.Parameters["targetdir"];
            Config(targetdir);
        }

        /// <summary>
        ///     修改acad.lsp文件，用于每次自动加载
        /// </summary>
        /// <param name="storagePath">存储路径</param>
        private void Config(string storagePath)
        {
            // The location is fixed to the AutoCAD 2019 (R23.0) chs profile Support folder under
            // the roaming application data folder.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Autodesk\AutoCAD 2019\R23.0\chs\Support";
            path = path + @"\acad.lsp";
            var fileinfo = new FileInfo(path);

            if (string.IsNullOrEmpty(storagePath))
            {
                storagePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            // A path ending in two backslashes is cut back to one, so "C:\App\\" becomes
            // "C:\App\".
            if (storagePath.EndsWith(@"\\"))
            {
                storagePath = storagePath.Substring(0, storagePath.Length - 2) + @"\";
            }

            if (!storagePath.EndsWith(@"\"))
            {
                storagePath += @"\";
            }

            // Backslash is the escape character in LISP strings, so each one is doubled: "C:\App\"
            // becomes "C:\\App\\".
            storagePath = storagePath.Replace(@"\", @"\\");

            var script = "(defun c:loadbees () (vl-cmdf \"_.NETLOAD\" \"" + storagePath + "CyvoZa.dll\")(princ))";

            if (!fileinfo.Exists)
            {
                if (!fileinfo.Directory.Exists)
                {
                    fileinfo.Directory.Create();
                }

                File.WriteAllBytes(path, System.Text.Encoding.Default.GetBytes(script));
            }
            else
            {
                var lspContent = string.Empty;
                // Any line mentioning CyvoZa is dropped, so an earlier loader line is replaced
                // rather than duplicated. Each kept line is rejoined with CRLF.
                foreach (var oldLine in File.ReadAllLines(path, System.Text.Encoding.Default))
                {
                    if (!oldLine.Contains("CyvoZa"))
                    {
                        lspContent += oldLine;
                        lspContent += "\r\n";
                    }
                }

                // The new line goes last and has no trailing line break. The file stays in the
                // local code page, with no byte-order mark.
                lspContent += script;

                File.WriteAllBytes(path, System.Text.Encoding.Default.GetBytes(lspContent));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            AfterInstall += InstallerConfig_AfterInstall;
        }
    }
}
