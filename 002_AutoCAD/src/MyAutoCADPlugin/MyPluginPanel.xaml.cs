/*
 * Runs the panel's export flow. A click on the select button refuses to start while a service
 * window is open, then calls Common in a chain: lock info, sub-project number, selected entity
 * path and P2D url, ending silently on any failed or empty result. It encrypts the chosen option,
 * the stored ids and the token into the query of a web page. That page opens in a CefSharp browser
 * inside a WinForms window. The _isServiceWindowOpen flag and the select button's enabled state
 * are kept in step by the window's FormClosed handler, CloseBrowserForm and the cancel handler.
 */
using System;
using System.Runtime.Remoting;
using System.Web.UI.WebControls;
using System.Windows;
using System.Windows.Controls;
using AutoCAD.Service;
using AutoCAD.Service.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Button = System.Windows.Controls.Button;
using Common = AutoCAD.Service.Common;
using UserControl = System.Windows.Controls.UserControl;
using WinForm = System.Windows.Forms;
using WpfButton = System.Windows.Controls.Button;

namespace MyAutoCADPlugin
{
    /// <summary>
    /// MyPluginPanel.xaml 的交互逻辑
    /// </summary>
    public partial class MyPluginPanel : UserControl
    {
        /// <summary>
        /// The browser window opened by the select button, or null when none is tracked. It is
        /// cleared both by the FormClosed handler and by CloseBrowserForm.
        /// </summary>
        public WinForm.Form _browserForm { get; set; }
        /// <summary>
        /// True from just before OpenUrl until the browser window closes or is cancelled. While it
        /// is set, BtnSelectWindow_Click refuses to start a second window.
        /// </summary>
        private bool _isServiceWindowOpen = false;
        public MyPluginPanel()
        {
            //直接初始化UI结构
            InitializeComponent();

            //确保控件可见和启用
            this.IsEnabled = true;

            // SetModalState only sets IsEnabled to true, so this call leaves the panel usable.
            SetModalState(true);
        }

        private void BtnSelectWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_isServiceWindowOpen)
            {
                MessageBox.Show("请先关闭服务窗口后再操作", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // Each step below returns without a message when it fails, so a partial failure leaves
            // nothing opened. GetSelectEntity must run before GenerateP2D, because GenerateP2D
            // takes its path.
            if (!AutoCAD.Service.Common.CreateLockInfo())
            {
                return;
            }

            // PNo is stored on the shared static Common, so the signed query below and any later
            // Common call read this same sub-project number.
            AutoCAD.Service.Common.PNo = AutoCAD.Service.Common.CreateSubProject();
            if (string.IsNullOrEmpty(AutoCAD.Service.Common.PNo))
            {
                return;
            }

            //获取选了的实体信息
            var selectedDwgPath = AutoCAD.Service.Common.GetSelectEntity(doc);
            if (string.IsNullOrEmpty(selectedDwgPath))
            {
                return;
            }

            var p2dUrl = AutoCAD.Service.Common.GenerateP2D(selectedDwgPath);
            if (string.IsNullOrEmpty(p2dUrl))
            {
                return;
            }

            // For example, with rbOption3 checked this gives 29, so the plain text starts
            // "ParkingType=29&patternType=1&PNo=…" before encryption.
            var majorCode = GetSelectedMajorCode();
            //加密token
            var sign = AutoCAD.Service.Common.BuildEncrypted($"ParkingType={majorCode}" +
                                          "&patternType=1" +
                                          $"&PNo={AutoCAD.Service.Common.PNo}" +
                                          $"&Uid={AutoCAD.Service.Common.Uid}" +
                                          $"&Token={AutoCAD.Service.Common.AccessToken}&" +
                                          $"p2dUrl={p2dUrl}");
            // The encrypted string is appended after '?' as the entire query of the page address.
            string url = "http://cloud.dev.example//fireFightingWebTwo/#/UploadFiles?" + sign;

            // The flag and the disabled button are set before the window opens, so that the
            // FormClosed handler below has a state to undo.
            _isServiceWindowOpen = true;
            btnSelectWindow.IsEnabled = false;
            _browserForm = OpenUrl(url);
            if (_browserForm != null)
            {
                // Closing the window in any way resets the flag, re-enables the select button and
                // drops the reference. This handler also runs when CloseBrowserForm calls Close.
                _browserForm.FormClosed += (s, args) =>
                {
                    _isServiceWindowOpen = false;
                    btnSelectWindow.IsEnabled = true;
                    _browserForm = null;
                };
            }
        }

        /// <summary>
        /// Starts Cef here if startup initialization did not succeed. It then fills a centred
        /// 1200×800 fixed-size form with a docked ChromiumWebBrowser and returns that form. Any
        /// exception is written to the command line, and null is returned.
        /// </summary>
        public WinForm.Form OpenUrl(string url)
        {
            try
            {
                if (Cef.IsInitialized == false)
                {
                    var cefSettings = new CefSettings();
                    cefSettings.WindowlessRenderingEnabled = true;
                    Cef.Initialize(cefSettings);
                }
                var browser = new ChromiumWebBrowser(url)
                {
                    Dock = WinForm.DockStyle.Fill
                };


                var browserForm = new WinForm.Form
                {
                    Text = "BrateMex",
                    Width = 1200,
                    Height = 800,
                    StartPosition = WinForm.FormStartPosition.CenterScreen,
                    FormBorderStyle = WinForm.FormBorderStyle.FixedDialog,
                    MaximizeBox = true,
                    MinimizeBox = true,
                    ControlBox = true,
                    Controls = { browser },
                };
                // Show is non-modal, so the method returns at once and AutoCAD stays usable while
                // the page is open.
                browserForm.Show();
                return browserForm;
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n无法打开URL: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Data is written only when a document is active, and the success box appears only when
        /// WriteDataToDwg returns true. The window is closed in either case, unless an exception
        /// comes first. Then only the error box shows and the window stays open.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Application.DocumentManager.MdiActiveDocument != null)
                {
                    if (AutoCAD.Service.Common.WriteDataToDwg())
                    {
                        System.Windows.MessageBox.Show("保存成功!", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                CloseBrowserForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // 1. 首先关闭WinForms窗体
            CloseBrowserForm();

            // 2. 向AutoCAD发送中断命令
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // Sends the ESC character to cancel any command in progress. The arguments are
                // activate = true, wrapUpInactiveDoc = false and echoCommand = false.
                doc?.SendStringToExecute("\x1b", true, false, false);
            }

            // 3. 恢复主面板按钮状态
            btnSelectWindow.IsEnabled = true;
            _isServiceWindowOpen = false;

            // 4. 隐藏主面板
            WpfPanelManager.HidePluginPanel();

            // 5. 恢复AutoCAD可操作状态
            SetModalState(false);

            MessageBox.Show("操作已取消,AutoCAD主面板已恢复为可操作状态!", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Polls every 500 ms on the UI dispatcher. Once IsServiceWindowClosed returns true, it
        /// stops the timer, clears the flag, re-enables the button and shows a notice.
        /// </summary>
        private void StartMonitoringServiceWindow()
        {
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += (s, e) =>
            {
                if (IsServiceWindowClosed())
                {
                    timer.Stop();
                    _isServiceWindowOpen = false;
                    btnSelectWindow.IsEnabled = true;
                    MessageBox.Show("服务窗口已关闭", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            timer.Start();
        }

        private bool IsServiceWindowClosed()
        {
                return false;
        }

        /// <summary>
        /// Whatever isModal is, the body only enables the panel, so both the constructor call and
        /// the cancel call leave it enabled.
        /// </summary>
        private void SetModalState(bool isModal)
        {
            this.IsEnabled = true;
        }

        /// <summary>
        /// Does nothing when no window is tracked or it is already disposed. Close also raises
        /// FormClosed, which repeats the same resets.
        /// </summary>
        private void CloseBrowserForm()
        {
            if (_browserForm != null && !_browserForm.IsDisposed)
            {
                _browserForm.Close();
                _browserForm = null;
                _isServiceWindowOpen = false;
                btnSelectWindow.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checked in order rbOption1 to rbOption4, so the first checked button wins. With none
        /// checked, the result is 26, the same as rbOption1.
        /// </summary>
        private int GetSelectedMajorCode()
        {
            if (rbOption1.IsChecked == true) return 26;    //2-消火栓系统设计
            if (rbOption2.IsChecked == true) return 28;     //4-火灾自动报警系统设计
            if (rbOption3.IsChecked == true) return 29;     //5-自动喷水灭火系统
            if (rbOption4.IsChecked == true) return 30;     //6-防烟排烟系统设计
            return 26; // 默认值
        }
    }
}
