/*
 * Handles the tool palette ribbon button: Execute opens the plugin palette through WpfPanelManager
 * only when GetDrawingPath returns true, and writes any exception to the active document's command
 * line. CanExecute always returns true and CanExecuteChanged is never raised here, so the button
 * stays enabled.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Security.Policy;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AutoCAD.Service;
using CefSharp;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DocumentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using static AutoCAD.Service.Common;
using static System.Net.WebRequestMethods;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace MyAutoCADPlugin
{
    public class ShowPanelCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            try
            {
                // GetDrawingPath comes in through the static import of Common; a false result
                // leaves the palette closed, with no message from this method.
                if (GetDrawingPath())
                {
                    WpfPanelManager.ShowPluginPanel();
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 打开面板失败: {ex.Message}");
            }
        }
    }
}
