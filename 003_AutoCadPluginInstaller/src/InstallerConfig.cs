/*
 * Registers an install-time step that adds a NETLOAD command for CyvoZa.dll to the current user's
 * AutoCAD 2024 acad.lsp. After installation, the target directory from the install context becomes
 * an escaped LISP path, and Config either creates acad.lsp with that line or rewrites it with
 * earlier CyvoZa lines removed.
 */
using System;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Collections.Generic;

namespace AutoCadPluginInstaller
{
    [RunInstaller(true)]
    public partial class InstallerConfig : Installer
    {
        public InstallerConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 安装后配置
        /// 配置autocad启动加载文件acad.lsp
        /// </summary>
        /// <param name="savedState"></param>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // Context.Parameters supplies the targetdir value passed to the installer; it may be
            // null or empty, which Config handles.
            string storagePath = Context.Parameters["targetdir"];

            Config(storagePath);
        }


        /// <summary>
        /// Hooked to AfterInstall in InitializeComponent; base.OnAfterInstall raises that event, so
        /// Config runs here as well, and the second pass replaces the line the first wrote.
        /// </summary>
        private void InstallerConfig_AfterInstall(object sender, InstallEventArgs e)
        {
            string storagePath = Context.Parameters["targetdir"];
            Config(storagePath);
        }

        private void Config(string storagePath)
        {
            string acadLspPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                @"\Autodesk\AutoCAD 2024\R24.3\chs\Support" +
                "\\acad.lsp";


            FileInfo lspFile = new FileInfo(acadLspPath);

            if (string.IsNullOrEmpty(storagePath))
            {
                storagePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            if (!storagePath.EndsWith(@"\"))
            {
                storagePath += @"\";
            }
            // Backslashes are doubled because AutoLISP strings treat them as escapes; e.g.
            // C:\Plugin becomes C:\Plugin\ then C:\\Plugin\\, giving (command "NETLOAD"
            // "C:\\Plugin\\CyvoZa.dll").
            storagePath = storagePath.Replace(@"\", @"\\");

            string lspString = "(command \"NETLOAD\" \"" + storagePath + "CyvoZa.dll\"" + ")";

            if (!lspFile.Exists)
            {
                if (!lspFile.Directory.Exists)
                {
                    lspFile.Directory.Create();
                }
                using (StreamWriter sw = File.CreateText(acadLspPath))
                {
                    sw.WriteLine(lspString);
                    sw.Close();
                }
            }

            else
            {
                string strNew = string.Empty;

                string[] contentArr = File.ReadAllLines(acadLspPath, System.Text.Encoding.Default);

                foreach (var item in contentArr)
                {
                    // Any existing line mentioning CyvoZa is dropped so repeated installs leave
                    // one load command.
                    if (!item.Contains("CyvoZa"))
                    {
                        strNew += item;
                        strNew += Environment.NewLine;
                    }
                }

                // Appended last with no trailing newline, so plugin loads after other startup
                // commands. The file stays in the local code page, with no byte-order mark.
                strNew += lspString;

                File.WriteAllBytes(acadLspPath, System.Text.Encoding.Default.GetBytes(strNew));

            }
        }
    }
}
