/*
 * Builds a custom AutoCAD ribbon tab with four panels of large buttons: a user button whose label
 * follows the login state, logout, area selection, a tool palette opener, six module buttons and a
 * help button. Most buttons use SimpleCommand to send a command name plus a trailing space to the
 * active document, while the palette button uses ShowPanelCommand instead. Icons are read from SVG
 * files beside the plugin assembly and scaled into a 32-unit square. The user button's label
 * changes through the nested EventAggregator, whose subscriber postpones each write to AutoCAD's
 * Idle event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System.Windows.Controls;
using AutoCAD.Service;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace MyAutoCADPlugin
{
    public static class RibbonManager
    {
        /// <summary>
        /// The tab is built at most once: a later call finds the MY_PLUGIN_TAB id and returns.
        /// Because that check comes before the event subscription, repeated calls also add no extra
        /// UserInfoUpdated handlers. Any exception is written to the active document's command
        /// line; if it happens before the tab is added, no tab appears. When no document is open,
        /// these messages are silently dropped by the ?. calls.
        /// </summary>
        public static void CreateRibbonTab()
        {
            try
            {
                // When the ribbon is not available, the method stops before any handler is
                // registered.
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n❌ 无法获取功能区对象");
                    return;
                }
                // Only the Id is compared, exactly; a tab with the same title but another id does
                // not count.
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    if (tab.Id == "MY_PLUGIN_TAB")
                    {
                        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n✅ 功能区选项卡已存在");
                        return;
                    }
                }

                RibbonTab pluginTab = new RibbonTab
                {
                    Title = "GallaTia",
                    Id = "MY_PLUGIN_TAB"
                };

                RibbonPanelSource panelSource = new RibbonPanelSource { Title = "" };

                // This button has no CommandHandler; it serves as a label that the handlers below
                // capture and relabel.
                var userCenter = new Autodesk.Windows.RibbonButton
                {
                    Text = "未登录",
                    ShowText = true,
                    Size = RibbonItemSize.Large,
                    ToolTip = "未登录",
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Image = LoadSvgImage("Resource\\Icon\\UserInfo.svg", 32),
                    LargeImage = LoadSvgImage("Resource\\Icon\\UserInfo.svg", 32)
                };
                panelSource.Items.Add(userCenter);
                
                // The label is written once on the next Idle instead of directly in the event; an
                // empty or null name shows "未登录".
                EventAggregator.UserInfoUpdated += (sender, e) =>
                {
                    // update starts as null so the lambda can refer to itself and unsubscribe.
                    // Each published event adds its own handler, so if several names arrive before
                    // Idle fires, the last handler to run decides the label.
                    EventHandler update = null;
                    update = (s, arg) =>
                    {
                        // Unsubscribing comes first, so the handler cannot fire again even if the
                        // assignments below throw.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= update;
                        // The tooltip copies Text after the fallback, so both always show the same
                        // string.
                        userCenter.Text = string.IsNullOrEmpty(e.UserName) ? "未登录" : e.UserName;
                        userCenter.ToolTip = userCenter.Text;
                    };
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += update;
                };

                // The subscription above only sees later publications, so a name already set
                // before the tab was built is applied here, once, on the next Idle.
                if (!string.IsNullOrEmpty(Common.UserName))
                {
                    EventHandler show = null;
                    show = (s, arg) =>
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= show;
                        // Common.UserName is read again when Idle fires rather than captured now,
                        // so a change made before then is what appears; ?? covers it having turned
                        // null by that point.
                        userCenter.Text = Common.UserName ?? "";
                        userCenter.ToolTip = Common.UserName ?? "";
                    };
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += show;
                }

                // The trailing space in "Logout " ends the command name as Enter would; the flags
                // activate the document, skip wrapping up an inactive one, and suppress echoing
                // the command.
                var button = new Autodesk.Windows.RibbonButton
                {
                    Text = "退出登录",
                    ShowText = true,
                    Size = RibbonItemSize.Large,
                    ToolTip = "退出登录",
                    CommandHandler = new SimpleCommand(() => {
                        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("Logout ", true, false, false);
                    }),
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Image = LoadSvgImage("Resource\\Icon\\Logout.svg", 32),
                    LargeImage = LoadSvgImage("Resource\\Icon\\Logout.svg", 32)
                };
                panelSource.Items.Add(button);

                pluginTab.Panels.Add(new RibbonPanel { Source = panelSource });

                // 创建第二个面板
                RibbonPanelSource selectAreaSource = new RibbonPanelSource { Title = "" };

                // Clicking sends "SelectArea " to the active document; with no document open
                // nothing happens.
                var selectAreaButton = new Autodesk.Windows.RibbonButton
                {
                    Text = "选区",
                    ShowText = true,
                    Size = RibbonItemSize.Large,
                    ToolTip = "选区",
                    CommandHandler = new SimpleCommand(() =>
                    {
                        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("SelectArea ", true, false, false);
                    }),
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Image = LoadSvgImage("Resource\\Icon\\SelectArea.svg", 32),
                    LargeImage = LoadSvgImage("Resource\\Icon\\SelectArea.svg", 32)
                };
                selectAreaSource.Items.Add(selectAreaButton);

                // Reuses the SelectArea icon, and opens the palette through ShowPanelCommand
                // directly instead of sending a command string.
                var showPanelButton = new Autodesk.Windows.RibbonButton
                {
                    Text = "工具面板",
                    ShowText = true,
                    Size = RibbonItemSize.Large,
                    ToolTip = "工具面板",
                    CommandHandler = new ShowPanelCommand(),
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Image = LoadSvgImage("Resource\\Icon\\SelectArea.svg", 32),
                    LargeImage = LoadSvgImage("Resource\\Icon\\SelectArea.svg", 32)
                };
                selectAreaSource.Items.Add(showPanelButton);
                
                pluginTab.Panels.Add(new RibbonPanel { Source = selectAreaSource });

                // 专业模块
                RibbonPanelSource modulePanel = new RibbonPanelSource { Title = "" };
                // Each module button sends its third argument plus a space as a command; see
                // CreateModuleButton.
                modulePanel.Items.Add(CreateModuleButton("消防喷淋", "Resource\\Icon\\sprinkler.svg", "FireSprinkler"));
                modulePanel.Items.Add(CreateModuleButton("气体灭火", "Resource\\Icon\\extinguishing.svg", "GasExtinguishing"));
                modulePanel.Items.Add(CreateModuleButton("强电消防", "Resource\\Icon\\lighting_evacuation.svg", "ElectricalFire"));
                modulePanel.Items.Add(CreateModuleButton("弱电消防", "Resource\\Icon\\firealarm.svg", "WeakCurrentFire"));
                modulePanel.Items.Add(CreateModuleButton("暖通消防", "Resource\\Icon\\pressurization.svg", "HVACFire"));
                modulePanel.Items.Add(CreateModuleButton("暖通空调", "Resource\\Icon\\ahu.svg", "HVAC"));
                
                pluginTab.Panels.Add(new RibbonPanel { Source = modulePanel });


                // 帮助教程
                RibbonPanelSource userGuidePanel = new RibbonPanelSource { Title = "" };

                var userGuideButton = new Autodesk.Windows.RibbonButton
                {
                    Text = "帮助教程",
                    ShowText = true,
                    Size = RibbonItemSize.Large,
                    ToolTip = "帮助教程",
                    CommandHandler = new SimpleCommand(() =>
                    {
                        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("OpenUserGuide ", true, false, false);
                    }),
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Image = LoadSvgImage("Resource\\Icon\\UserGuide.svg", 32),
                    LargeImage = LoadSvgImage("Resource\\Icon\\UserGuide.svg", 32)
                };
                userGuidePanel.Items.Add(userGuideButton);
                
                pluginTab.Panels.Add(new RibbonPanel { Source = userGuidePanel });

                // Panels appear in the order they were added: user and logout, selection and
                // tools, modules, help.
                ribbon.Tabs.Add(pluginTab);

                // Activating right after adding switches the ribbon to this tab at once.
                pluginTab.IsActive = true;
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 创建功能区失败: {ex.Message}");
            }
        }

        /// <summary>
        /// commandName is captured by the lambda, so each button keeps its own command. Example:
        /// ("暖通空调", "Resource\\Icon\\ahu.svg", "HVAC") gives the label 暖通空调, the tooltip "暖通空调 工具",
        /// and sends "HVAC " when clicked. Image and LargeImage each read the SVG file separately.
        /// </summary>
        private static RibbonButton CreateModuleButton(string text, string iconPath, string commandName)
        {
            return new Autodesk.Windows.RibbonButton
            {
                Text = text,
                ShowText = true,
                Size = RibbonItemSize.Large,
                ToolTip = text + " 工具",
                CommandHandler = new SimpleCommand(() => {
                    Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(commandName + " ", true, false, false);
                }),
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Image = LoadSvgImage(iconPath, 32),
                LargeImage = LoadSvgImage(iconPath, 32)
            };
        }

        /// <summary>
        /// 加载SVG图标并渲染为WPF ImageSource
        /// </summary>
        /// <param name="relativePath">SVG文件相对路径</param>
        /// <param name="targetSize">目标尺寸</param>
        /// <returns>渲染后的ImageSource，加载失败返回null</returns>
        private static ImageSource LoadSvgImage(string relativePath, int targetSize = 32)
        {
            try
            {
                // The path is resolved against the folder of the plugin assembly, not the working
                // directory, so the Resource\Icon folder must sit beside the DLL.
                string fullSvgPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), relativePath);
                
                if (!File.Exists(fullSvgPath))
                {
                    // Failures go to the console, not the AutoCAD command line, and the null
                    // result leaves the button without an image.
                    Console.WriteLine($"SVG文件不存在: {fullSvgPath}");
                    return null;
                }
    
                // 1. 读取SVG文件为Drawing
                var svgReader = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings());
                var svgDrawing = svgReader.Read(fullSvgPath);
    
                // 2. 创建自定义Drawing，控制渲染尺寸
                DrawingGroup drawingGroup = new DrawingGroup();
                using (DrawingContext dc = drawingGroup.Open())
                {
                    // 计算缩放比例并绘制
                    var bounds = svgDrawing.Bounds;
                    // The scale fits the drawing's larger side into targetSize, then shrinks it by
                    // 0.8 to leave a margin. Example: bounds 64x32 with targetSize 32 give
                    // min(0.5, 1.0) * 0.8 = 0.4, so the drawing becomes 25.6x12.8. A drawing with
                    // zero width or height is drawn at scale 1.
                    double scale = bounds.Width > 0 && bounds.Height > 0
                        ? Math.Min(targetSize / bounds.Width, targetSize / bounds.Height) * 0.8
                        : 1.0;

                    // 设置变换：先平移再缩放，确保居中
                    double offsetX = (targetSize - bounds.Width * scale) / 2;
                    // Centres the scaled size in the square: for 25.6x12.8 in 32, the offsets are
                    // 3.2 and 9.6.
                    double offsetY = (targetSize - bounds.Height * scale) / 2;

                    // A transform pushed later is applied to the drawing first, so each point is
                    // scaled and then translated; the offsets are therefore in target units. No
                    // Pop is needed because closing the context at the end of the using block
                    // finishes the drawing.
                    dc.PushTransform(new TranslateTransform(offsetX, offsetY));
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.DrawDrawing(svgDrawing);
                }
    
                // 3. 转换为ImageSource
                return new DrawingImage(drawingGroup);
            }
            catch (System.Exception ex)
            {
                // Any read, parse or render error also yields null.
                System.Console.WriteLine($"加载SVG失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns a frozen bitmap for an existing file, otherwise a 32-pixel gray square. The Uri
        /// is built with UriKind.Absolute, so a relative path that exists still throws and falls to
        /// the gray fallback in the catch.
        /// </summary>
        private static BitmapImage LoadBitmapImage(string imagePath)
        {
            try
            {
                if (File.Exists(imagePath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                    // OnLoad decodes the whole file during EndInit, so the file is not held open.
                    // Freeze makes the image read-only and usable from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                else
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n⚠️ 图片文件未找到: {imagePath}");
                    // A missing file gives a placeholder, never null, unless CreateColoredIcon
                    // itself fails.
                    return CreateColoredIcon(32, Colors.Gray);
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n❌ 加载图片失败: {ex.Message}");
                return CreateColoredIcon(32, Colors.Gray);
            }
        }

        /// <summary>
        /// 创建带有颜色外框的彩色图标
        /// </summary>
        private static BitmapImage CreateColoredIcon(int size, Color backgroundColor)
        {
            try
            {
                // The WPF colour channels are copied one by one because GDI+ drawing needs
                // System.Drawing.Color.
                using (var bitmap = new System.Drawing.Bitmap(size, size))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // 填充背景色
                    var color = System.Drawing.Color.FromArgb(
                        backgroundColor.A,
                        backgroundColor.R,
                        backgroundColor.G,
                        backgroundColor.B);

                    graphics.Clear(color);

                    // 添加浅灰色边框
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.LightGray, 1))
                    {
                        // size - 1 keeps the border inside the bitmap: for size 32 the rectangle
                        // covers pixels 0 to 31.
                        graphics.DrawRectangle(pen, 0, 0, size - 1, size - 1);
                    }

                    // 转换为BitmapImage
                    using (var stream = new System.IO.MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        // Rewinding after Save is required, otherwise the decoder starts at the
                        // end of the stream and reads nothing.
                        stream.Position = 0;

                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = stream;
                        // OnLoad matters here because the MemoryStream is disposed when its using
                        // block ends; decoding in EndInit copies the pixels first.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        return bitmapImage;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public class UserInfoUpdatedEventArgs : EventArgs
        {
            public string UserName { get; set; }
        }

        /// <summary>
        /// A static event hub: PublishUserInfoUpdated raises UserInfoUpdated with a null sender and
        /// does nothing when there are no subscribers. The event is static, so subscribers stay
        /// attached until they remove themselves.
        /// </summary>
        public static class EventAggregator
        {
            public static event EventHandler<UserInfoUpdatedEventArgs> UserInfoUpdated;

            public static void PublishUserInfoUpdated(string userName)
            {
                // Handlers run synchronously on the publishing thread.
                UserInfoUpdated?.Invoke(null, new UserInfoUpdatedEventArgs { UserName = userName });
            }
        }
    }
}
