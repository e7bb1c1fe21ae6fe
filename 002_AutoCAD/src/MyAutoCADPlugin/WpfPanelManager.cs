/*
 * Keeps a single PaletteSet for the plugin's WPF panel: the first ShowPluginPanel call creates it
 * and hosts MyPluginPanel in an ElementHost, and later calls only make it visible again.
 * HidePluginPanel only hides it, so its contents and state survive until the next show.
 */
using System;
using System.Windows;
using System.Windows.Forms.Integration;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using AutoCAD.Service;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace MyAutoCADPlugin
{
    public static class WpfPanelManager
    {
        /// <summary>
        /// Stays null until the first show and is never reset afterwards.
        /// </summary>
        private static PaletteSet _paletteSet;

        public static void ShowPluginPanel()
        {
            if (_paletteSet == null)
            {
                _paletteSet = new PaletteSet("BrateMex")
                {
                    Size = new System.Drawing.Size(280, 300),
                    MinimumSize = new System.Drawing.Size(250, 250)
                };

                MyPluginPanel pluginPanel = new MyPluginPanel();
                try
                {
                    ElementHost host = new ElementHost
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        Child = pluginPanel
                    };
                    _paletteSet.Add("工具", host);
                }
                catch
                {
                    // If building the host fails, an empty WinForms panel is added instead, so the
                    // palette still gets its 工具 tab.
                    _paletteSet.Add("工具", new System.Windows.Forms.Panel());
                }
            }
            _paletteSet.Visible = true;
        }

        public static void HidePluginPanel()
        {
            if (_paletteSet != null)
            {
                _paletteSet.Visible = false;
            }
        }
    }
}
