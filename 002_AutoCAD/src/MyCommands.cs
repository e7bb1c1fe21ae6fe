/*
 * Registers the plugin's AutoCAD commands. Each is a thin wrapper that forwards to the static
 * Common helper and reports the outcome on the active document's command line. Six drawing
 * commands share one shape. They refuse to run while Common.SelectedIds is empty, with a message
 * pointing the user to the plugin's selection function. Otherwise they call Common.OpenFormOrLogin
 * with a numeric code and a callback that prints success or failure. The other commands log out,
 * start a selection, write data into the drawing and close the shared form, or open the user
 * guide. Every body is wrapped so exceptions become command-line messages instead of escaping into
 * AutoCAD.
 */
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCAD.Service;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Forms;
using System;
using Autodesk.AutoCAD.Windows;
using System.Windows;
using Autodesk.AutoCAD.Colors;
using System.Drawing.Text;
using System.Net.Http;
using WebSocketSharp;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using System.Net;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Security.Cryptography;
using static System.Net.WebRequestMethods;
using Form = System.Windows.Forms.Form;
using Color = Autodesk.AutoCAD.Colors.Color;


/// <summary>
/// The class holds no fields. All state the commands depend on, such as the selection and the open
/// form, lives in Common.
/// </summary>
public class MyCommands// CAD指令集
{
    #region 命令
    /// <summary>
    /// The string in the attribute is the command name the user types. The method name plays no
    /// part in that.
    /// </summary>
    [CommandMethod("FireSprinkler")]
    public void FireSprinklerCommand()
    {
        try
        {
            // The selection guard comes first. It reaches the editor through ?., so it works with
            // or without an open document, and it returns before any drawing work starts.
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            // With no active document, reading doc.Editor on the next line throws. The catch then
            // finds no editor either and prints nothing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // This prints before the hand-off to Common.OpenFormOrLogin. That call differs from
            // its five sibling commands only in the numeric code (31 here, 32 to 36 in the others)
            // and in the message wording.
            ed.WriteMessage("\n🚒 执行消防喷淋系统绘制");

            // 调用初始化逻辑
            Common.OpenFormOrLogin(31, doc, success =>
            {
                // This lambda is handed to Common and runs whenever Common invokes it with the
                // outcome. It reuses the editor captured above instead of looking up the active
                // document again.
                if (success)
                {
                    ed.WriteMessage("\n✅ 消防喷淋操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 消防喷淋操作失败");
                }
            });
        }
        catch (System.Exception ex)
        {
            // Catches exceptions raised while this method runs, including those from the call into
            // Common. The ?. keeps the handler itself from throwing when no document is open.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 消防喷淋操作失败: {ex.Message}");
        }
    }

    [CommandMethod("GasExtinguishing")]
    public void GasExtinguishingCommand()
    {
        try
        {
            // Same guard as FireSprinkler: an empty selection stops the command before it touches
            // the document.
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            ed.WriteMessage("\n🚒 执行气体灭火系统绘制");



            // 调用初始化逻辑
            Common.OpenFormOrLogin(32, doc, success =>
            {
                if (success)
                {
                    ed.WriteMessage("\n✅ 气体灭火操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 气体灭火操作失败");
                }
            });
            // This runs as soon as OpenFormOrLogin returns. It can therefore appear before or
            // after the callback's result message, depending on when Common calls the callback.
            ed.WriteMessage("\n🧯 执行气体灭火系统绘制");
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 气体灭火操作失败: {ex.Message}");
        }
    }

    [CommandMethod("ElectricalFire")]
    public void ElectricalFireCommand()
    {
        try
        {
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Same flow as the commands above, with code 33 passed to Common.
            ed.WriteMessage("\n🚒 执行强电消防系统绘制");

            // 调用初始化逻辑
            Common.OpenFormOrLogin(33, doc, success =>
            {
                if (success)
                {
                    ed.WriteMessage("\n✅ 强电消防操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 强电消防操作失败");
                }
            });
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 强电消防操作失败: {ex.Message}");
        }
    }

    [CommandMethod("WeakCurrentFire")]
    public void WeakCurrentFireCommand()
    {
        try
        {
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Same flow again, here with code 34.
            ed.WriteMessage("\n🚒 执行弱电消防系统绘制");

            // 调用初始化逻辑
            Common.OpenFormOrLogin(34, doc, success =>
            {
                if (success) 
                {
                    ed.WriteMessage("\n✅ 弱电消防操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 弱电消防操作失败");
                }
            });
        }
        catch (System.Exception ex) 
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 弱电消防操作失败: {ex.Message}");
        }
    }

    [CommandMethod("HVACFire")]
    public void HVACFireCommand()
    {
        try
        {
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Same flow again, here with code 35.
            ed.WriteMessage("\n🚒 执行暖通消防系统绘制");

            // 调用初始化逻辑
            Common.OpenFormOrLogin(35, doc, success =>
            {
                if (success)
                {
                    ed.WriteMessage("\n✅ 暖通消防操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 暖通消防操作失败");
                }
            });

        }
        catch (System.Exception ex) 
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 暖通消防操作失败: {ex.Message}");
        }
    }

    [CommandMethod("HVAC")]
    public void HVACCommand()
    {
        try
        {
            if (Common.SelectedIds.Count < 1)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 请点击插件的「选区」功能，选择要处理的图纸区域");
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // Last of the six drawing commands, here with code 36.
            ed.WriteMessage("\n🚒 执行暖通空调系统绘制");

            // 调用初始化逻辑
            Common.OpenFormOrLogin(36, doc, success =>
            {
                if (success)
                {
                    ed.WriteMessage("\n✅ 暖通空调操作完成");
                }
                else
                {
                    ed.WriteMessage("\n❌ 暖通空调操作失败");
                }
            });
        }
        catch (System.Exception ex) 
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 暖通空调操作失败: {ex.Message}");
        }
    }


    [CommandMethod("Logout")]
    public void LogoutCommand()
    {
        try
        {
            // Unlike the drawing commands, this reads Editor without ?. With no open document it
            // throws before Common.Logout runs, and the catch then prints nothing.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;


            // Common.Logout runs before the message, so the message appears only when logout
            // returned without throwing.
            Common.Logout();

            ed.WriteMessage("\n🚪 执行退出登录操作");
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 退出登录失败: {ex.Message}");
        }
    }

    [CommandMethod("SelectArea")]
    public void SelectAreaCommand()
    {
        try
        {
            // Passes the active document, which is null when none is open, straight to
            // Common.GetSelect. All prompting and checking is left to that method.
            Common.GetSelect(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 选区操作失败: {ex.Message}");
        }
    }

    [CommandMethod("SaveToAutoCad")]
    public void SaveToAutoCadCommand()
    {
        try
        {
            // WriteDataToDwg reports success as a bool. Both outcomes fall through to the form
            // cleanup below.
            if (Common.WriteDataToDwg())
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n✅ 保存操作成功");
            }
            else 
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 保存操作失败");
            }

            // Runs whether or not the write succeeded. It closes the shared form and clears the
            // reference, so later checks of Common.form see null. If WriteDataToDwg throws,
            // control jumps to the catch and the form stays open.
            if (Common.form != null) 
            {
                Common.form.Close();
                Common.form = null;
            }
            
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 保存操作失败: {ex.Message}");
        }
    }

    [CommandMethod("OpenUserGuide")]
    public void OpenUserGuideCommand()
    {
        try
        {
            // Any handling short of an exception happens inside Common.OpenUserGuide. This wrapper
            // only turns a thrown exception into a command-line message.
            Common.OpenUserGuide();
        }
        catch (System.Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 打开使用教程失败: {ex.Message}");
        }
    }

    #endregion
}
