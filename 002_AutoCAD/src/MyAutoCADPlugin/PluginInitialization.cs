/*
 * Runs as the plugin's load and unload hooks. On load it starts CefSharp with temp-folder paths
 * and restores a saved user name and token into Common. It also starts loading template layers on
 * a worker thread and leaves ribbon creation to the first idle. Finally it starts a WebSocket JSON
 * server on port 51200, whose messages can update the user name or token or trigger a save. On
 * unload it shuts down Cef and stops that server.
 */
using AutoCAD.WebSocketServer;
using Autodesk.AutoCAD.EditorInput;
using CefSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MyAutoCADPlugin
{
    using Autodesk.AutoCAD.Runtime;


    public class PluginInitialization : IExtensionApplication
    {
        /// <summary>
        /// Kept in a static field so Terminate can stop the same server instance.
        /// </summary>
        public static AutoCAD.WebSocketServer.WebSocketJsonServer _wsServer;
        public void Initialize()
        {
            // 初始化CefSharp
            InitializeCefSharp();

            // 初始化用户配置
            InitializeUserConfig();

            // 预加载样板图层
            PreloadLayerDataAsync();

            // Ribbon creation waits for the first Idle event instead of running inside Initialize.
            Application.Idle += OnApplicationIdle;
            _wsServer = new WebSocketJsonServer();
            _wsServer.MessageReceived += _wsServer_MessageReceived;
            _wsServer.Start(51200);
        }


        private void _wsServer_MessageReceived(object sender, AutoCAD.WebSocketServer.JsonMessageEventArgs e)
        {
            // Messages that are not string dictionaries are ignored. The keys are handled
            // independently, so one message can carry a user, a token and a save together. For
            // save, only the key's presence matters, not its value.
            Dictionary<string, string> tokenMsg = e.Message as Dictionary<string, string>;
            if (tokenMsg == null)
            {
                return;
            }
            if (tokenMsg.TryGetValue("user", out string userName))
            {
                AutoCAD.Service.Common.UserName = userName;
                RibbonManager.EventAggregator.PublishUserInfoUpdated(userName);
            }
            if (tokenMsg.TryGetValue("token", out string token))
            {
                AutoCAD.Service.Common.AccessToken = token;
            }
            if (tokenMsg.TryGetValue("save", out string save))
            {
                if (AutoCAD.Service.Common.SaveAndCloseFormEx())
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n🔧 插入CAD成功");
                }
                else
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 插入CAD失败");
                }
            }
        }

        /// <summary>
        /// The browser subprocess is expected in the temp folder. A failure is only logged, and
        /// OpenUrl on the panel checks Cef.IsInitialized and tries again with default settings.
        /// </summary>
        public void InitializeCefSharp()
        {
            try
            {
                // 确保使用短路径或避免中文字符
                var cachePath = Path.GetTempPath();
                var settings = new CefSettings
                {
                    // 使用更简洁的路径，避免中文字符
                    BrowserSubprocessPath = Path.Combine(cachePath, "CefSharp.BrowserSubprocess.exe"),
                    CachePath = Path.Combine(cachePath, "CefCache"),
                    CommandLineArgsDisabled = false,
                    WindowlessRenderingEnabled = true,
                    LogSeverity = LogSeverity.Disable,
                };

                Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nCefSharp 初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The handler removes itself before doing any work, so the ribbon tab is created only
        /// once.
        /// </summary>
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            // 移除空闲事件处理程序，确保只执行一次
            Application.Idle -= OnApplicationIdle;

            // 创建Ribbon标签页
            RibbonManager.CreateRibbonTab();
        }

        public void Terminate()
        {
            // 清理资源
            CefSharp.Cef.Shutdown();
            _wsServer?.Stop();
        }
        
        /// <summary>
        /// Being async void, this method catches its own errors. If loading throws, TemplateLayers
        /// is set to an empty list, so later readers find an empty list.
        /// </summary>
        private async void PreloadLayerDataAsync()
        {
            try
            {
                // 使用异步方式加载数据，避免阻塞AutoCAD UI线程
                await Task.Run(() =>
                {
                    AutoCAD.Service.Common.GetAllLayerInfos();
                });
            }
            catch (System.Exception ex)
            {
                AutoCAD.Service.Common.TemplateLayers = new List<AutoCAD.Service.Data.TemplateLayer>();
            }
        }
        private void InitializeUserConfig()
        {
            // The saved values overwrite Common only when the file has user data. Otherwise
            // UserName and AccessToken keep whatever they held.
            UserConfigManager configManager = new UserConfigManager("\\BeesUserInfo.json");
            if (configManager.HasUserData())
            {
                AutoCAD.Service.Common.UserName = configManager.GetUserName();
                AutoCAD.Service.Common.AccessToken = configManager.GetToken();
            }
        }

    }

}
