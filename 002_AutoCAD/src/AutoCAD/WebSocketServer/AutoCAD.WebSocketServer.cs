/*
 * Hosts a JSON messaging endpoint over WebSocketSharp. Start opens a plain server on the given
 * port and tries a TLS server on the next port, and both hand every connection to a
 * JsonWebSocketService instance bound back to this object. Each connection registers itself in a
 * client list guarded by _lockObject, gets a welcome message, and passes its incoming frames to
 * HandleMessage. HandleMessage answers "ping" directly, or flattens the JSON object into a string
 * dictionary and raises MessageReceived. Outbound traffic goes through BroadcastJson,
 * SendJsonToClient or SendJsonMessage, and status text leaves only through the LogMessageReceived
 * event.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WebSocketSharp;
using WebSocketSharp.Server;

using System.Web.Script.Serialization;

namespace AutoCAD.WebSocketServer
{
    /// <summary>
    /// WebSocket服务器
    /// </summary>
    public class WebSocketJsonServer
    {
        /// <summary>
        /// Null until Start creates it and again after Stop; both servers route to the same service
        /// type and share one client list.
        /// </summary>
        private WebSocketSharp.Server.WebSocketServer _wsServer;      // WS服务
        /// <summary>
        /// Listens on Start's port plus one; if its setup throws, only the plain server runs.
        /// </summary>
        private WebSocketSharp.Server.WebSocketServer _wssServer;     // WSS服务
        private int _port = 8080;
        /// <summary>
        /// Set only after the plain server has started; Start, Stop and UpdateServerStatus read it
        /// to decide whether to act.
        /// </summary>
        private bool _isRunning = false;

        // 事件
        public event EventHandler<string> LogMessageReceived;
        /// <summary>
        /// Raised with the current client count after each add or removal, but only while the
        /// server is marked running.
        /// </summary>
        public event EventHandler<int> ClientCountChanged;
        /// <summary>
        /// Raised for each parsed non-ping message; an exception thrown by a handler is caught by
        /// HandleMessage and answered to the client as an invalid-JSON error.
        /// </summary>
        public event EventHandler<JsonMessageEventArgs> MessageReceived;

        // 客户端会话管理
        private List<WebSocketClientInfo> _connectedClients = new List<WebSocketClientInfo>();
        /// <summary>
        /// Every read and write of _connectedClients goes through this lock, including the sends
        /// made while iterating it.
        /// </summary>
        private readonly object _lockObject = new object();

        // 序列化对象
        private JavaScriptSerializer _jsonSerializer = new JavaScriptSerializer();

        /// <summary>
        /// 服务器是否正在运行
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// 连接的客户端数量
        /// </summary>
        public int ConnectedClientCount
        {
            get
            {
                lock (_lockObject)
                {
                    return _connectedClients.Count;
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public WebSocketJsonServer()
        {
        }

        /// <summary>
        /// 启动WebSocket服务器（同时启动WS和WSS）
        /// </summary>
        /// <param name="port">WS服务端口号</param>
        public void Start(int port)
        {
            // A second Start while running only logs; the port and servers are left as they are.
            if (_isRunning)
            {
                Log("WebSocket服务器已经在运行中");
                return;
            }

            _port = port;
            // For example Start(8080) serves ws on 8080 and wss on 8081.
            int wssPort = port + 1; // WSS使用端口+1

            try
            {
                // 启动WS服务
                _wsServer = new WebSocketSharp.Server.WebSocketServer(port);
                // The initializer runs for each new session, so each connection's service holds a
                // reference to this server when its callbacks fire.
                _wsServer.AddWebSocketService<JsonWebSocketService>("/", service =>
                {
                    service.SetServer(this);
                });

                _wsServer.Start();
                Log($"WS WebSocket服务器启动成功 - 端口: {port}");

                // 启动WSS服务（如果有SSL证书）
                try
                {
                    // Inside its own try: any failure here, including certificate loading, is
                    // logged and leaves the plain server running instead of aborting Start.
                    _wssServer = new WebSocketSharp.Server.WebSocketServer(wssPort, true);

                    // 配置SSL证书（需要提前准备证书文件）
                    string certPath = GetCertificatePath();
                    // A missing certificate is only logged; the secure server is still configured
                    // and started without one.
                    if (!string.IsNullOrEmpty(certPath) && System.IO.File.Exists(certPath))
                    {
                        // 使用指定路径的证书文件
                        string password = GetCertificatePassword();
                        _wssServer.SslConfiguration.ServerCertificate =
                            new System.Security.Cryptography.X509Certificates.X509Certificate2(certPath, password);
                        Log($"加载SSL证书: {certPath}");
                    }
                    else
                    {
                        Log("警告: 未找到SSL证书文件，WSS服务可能无法正常工作");
                    }

                    _wssServer.AddWebSocketService<JsonWebSocketService>("/", service =>
                    {
                        service.SetServer(this);
                    });

                    _wssServer.Start();
                    Log($"WSS WebSocket服务器启动成功 - 端口: {wssPort}");
                }
                catch (Exception wssEx)
                {
                    Log($"WSS服务器启动失败: {wssEx.Message}，仅WS服务可用");
                }

                // Marked running only after the plain server has started, so a failure above
                // leaves the flag false.
                _isRunning = true;
                UpdateServerStatus();
            }
            catch (Exception ex)
            {
                // Errors from the plain server are logged, Stop is called, and the exception is
                // rethrown to the caller.
                Log($"启动WebSocket服务器失败: {ex.Message}");
                Stop();
                throw;
            }
        }

        /// <summary>
        /// 获取证书文件路径
        /// </summary>
        private string GetCertificatePath()
        {
            try
            {
                // 从程序集所在目录查找证书文件
                string assemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Looks first in Resource/ssl beside the executing assembly, then under the app
                // domain's base directory.
                string resourceDir = System.IO.Path.Combine(assemblyPath, "Resource", "ssl");

                // 如果Resource目录不存在，尝试在程序集目录直接查找
                if (!System.IO.Directory.Exists(resourceDir))
                {
                    resourceDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "ssl");
                }

                if (!System.IO.Directory.Exists(resourceDir))
                {
                    // With no such folder in either place the result is null, which Start treats
                    // as having no certificate.
                    return null;
                }

                // 优先查找 .pfx 格式证书
                string[] pfxFiles = System.IO.Directory.GetFiles(resourceDir, "*.pfx");
                // Extensions are tried in a fixed order (.pfx, .p12, .crt, .pem, .cer), and within
                // one extension the first file GetFiles returns wins.
                if (pfxFiles.Length > 0)
                {
                    return pfxFiles[0];
                }

                // 其次查找 .p12 格式证书
                string[] p12Files = System.IO.Directory.GetFiles(resourceDir, "*.p12");
                if (p12Files.Length > 0)
                {
                    return p12Files[0];
                }

                // 最后查找其他格式
                string[] otherFiles = System.IO.Directory.GetFiles(resourceDir, "*.crt");
                if (otherFiles.Length > 0)
                {
                    return otherFiles[0];
                }

                otherFiles = System.IO.Directory.GetFiles(resourceDir, "*.pem");
                if (otherFiles.Length > 0)
                {
                    return otherFiles[0];
                }

                otherFiles = System.IO.Directory.GetFiles(resourceDir, "*.cer");
                if (otherFiles.Length > 0)
                {
                    return otherFiles[0];
                }

                return null;
            }
            catch (Exception ex)
            {
                Log($"获取证书路径失败: {ex.Message}");
                // Any file-system error also yields null, so the certificate lookup cannot make
                // Start throw.
                return null;
            }
        }

        /// <summary>
        /// 获取证书密码
        /// </summary>
        private string GetCertificatePassword()
        {
            // 可以从配置文件中读取密码
            // 这里返回默认密码，实际使用时需要配置
            string[] commonPasswords = { "", "password", "123456", "changeit" };
            return commonPasswords[0]; // 默认返回空密码
        }

        /// <summary>
        /// 停止WebSocket服务器
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
            {
                Log("WebSocket服务器未运行");
                return;
            }

            try
            {
                // Cleared before the servers are stopped; a second Stop call then only logs.
                _isRunning = false;

                // 停止WS服务
                if (_wsServer != null)
                {
                    _wsServer.Stop();
                    // Nulling the field lets a later Start build a fresh server.
                    _wsServer = null;
                }

                // 停止WSS服务
                if (_wssServer != null)
                {
                    _wssServer.Stop();
                    _wssServer = null;
                }

                // 清空客户端列表
                lock (_lockObject)
                {
                    // Emptied directly rather than waiting for each session's OnClose to call
                    // RemoveClient.
                    _connectedClients.Clear();
                }

                Log("WebSocket JSON服务器已停止");
                UpdateServerStatus();
            }
            catch (Exception ex)
            {
                Log($"停止WebSocket服务器失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 广播JSON数据给所有客户端
        /// </summary>
        public void BroadcastJson(object jsonObject)
        {
            // A null exclusion sends to every registered client.
            BroadcastJson(jsonObject, null);
        }

        /// <summary>
        /// 广播JSON数据给所有客户端（排除指定客户端）
        /// </summary>
        public void BroadcastJson(object jsonObject, WebSocketBehavior excludeClient)
        {
            try
            {
                // Serialized once with JavaScriptSerializer and the same text goes to each client;
                // a serialization error sends nothing and is only logged.
                string jsonString = _jsonSerializer.Serialize(jsonObject);

                lock (_lockObject)
                {
                    // The sends happen while the lock is held, so a connect or disconnect waits
                    // until the broadcast loop finishes.
                    foreach (var client in _connectedClients.ToList())
                    {
                        if (client.WebSocketBehavior != excludeClient && client.WebSocketBehavior != null)
                        {
                            try
                            {
                                // A client whose send fails is logged and skipped, and the
                                // remaining clients still receive the message.
                                client.WebSocketBehavior.Context.WebSocket.Send(jsonString);
                            }
                            catch (Exception ex)
                            {
                                Log($"广播消息失败 - ClientId: {client.ClientId}, 错误: {ex.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"序列化JSON失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 发送JSON数据给指定客户端
        /// </summary>
        public void SendJsonToClient(string clientId, object jsonObject)
        {
            try
            {
                string jsonString = _jsonSerializer.Serialize(jsonObject);

                lock (_lockObject)
                {
                    // An unknown or already removed id matches nothing, and the call then does
                    // nothing, not even log.
                    var client = _connectedClients.FirstOrDefault(c => c.ClientId == clientId);
                    if (client != null && client.WebSocketBehavior != null)
                    {
                        try
                        {
                            client.WebSocketBehavior.Context.WebSocket.Send(jsonString);
                        }
                        catch (Exception ex)
                        {
                            Log($"发送消息失败 - ClientId: {clientId}, 错误: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"发送JSON消息失败: {ex.Message}");
            }
        }

        #region 内部方法

        /// <summary>
        /// 添加客户端
        /// </summary>
        internal void AddClient(WebSocketClientInfo clientInfo)
        {
            lock (_lockObject)
            {
                _connectedClients.Add(clientInfo);
            }
            // The count event is raised after the lock is released, so handlers do not run while
            // other threads wait on the list.
            UpdateServerStatus();
        }

        /// <summary>
        /// 移除客户端
        /// </summary>
        internal void RemoveClient(string clientId)
        {
            lock (_lockObject)
            {
                // Removes every entry with this id; an id that is no longer present is ignored.
                _connectedClients.RemoveAll(c => c.ClientId == clientId);
            }
            UpdateServerStatus();
        }

        /// <summary>
        /// 处理接收到的消息 - 动态解析JSON
        /// </summary>
        internal void HandleMessage(string clientId, string jsonString)
        {
            try
            {
                Log($"收到JSON消息 - ClientId: {clientId}, 内容: {jsonString}");

                // Only the exact text ping, with no quotes or whitespace, counts as a heartbeat;
                // the reply is the string pong serialized as JSON, with its quotes.
                if (jsonString.Equals("ping"))
                {
                    SendJsonToClient(clientId, "pong");
                    return;
                }
                // 使用Newtonsoft.Json进行动态解析
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonString);

                // 将JSON转换为Dictionary方便访问
                var data = new Dictionary<string, string>();
                // Iterating a parsed JSON object yields its properties, and each value is stored
                // as its string form. So {"cmd":"draw","n":5} gives cmd→draw and n→5 as text, and
                // a nested object or array becomes its JSON text. Text that is not valid JSON
                // throws before this loop and falls into the catch.
                foreach (var item in jsonObject)
                {
                    data[item.Name.ToString()] = item.Value.ToString();
                }

                // 触发消息接收事件
                MessageReceived?.Invoke(this, new JsonMessageEventArgs
                {
                    ClientId = clientId,
                    Message = data,
                    JsonString = jsonString
                });
            }
            catch (Exception ex)
            {
                // Covers parse errors and exceptions from MessageReceived handlers alike; both get
                // the same invalid-JSON reply with the exception text as detail.
                Log($"解析JSON失败 - ClientId: {clientId}, 错误: {ex.Message}");

                // 返回错误响应
                var errorResponse = new
                {
                    type = "error",
                    message = "无效的JSON格式",
                    detail = ex.Message
                };
                SendJsonToClient(clientId, errorResponse);
            }
        }

        /// <summary>
        /// 发送欢迎消息
        /// </summary>
        internal void SendWelcomeMessage(WebSocketBehavior behavior, string clientId)
        {
            try
            {
                var welcomeMessage = new
                {
                    type = "welcome",
                    clientId = clientId,
                    message = "连接成功",
                    timestamp = DateTime.Now
                };

                // Serialized with JavaScriptSerializer, so the timestamp uses that serializer's
                // date format, while SendJsonMessage uses Json.NET.
                string welcomeJson = _jsonSerializer.Serialize(welcomeMessage);
                behavior.Context.WebSocket.Send(welcomeJson);
            }
            catch (Exception ex)
            {
                Log($"发送欢迎消息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 发送JSON消息给客户端
        /// </summary>
        /// <param name="messageObj">任意类型的消息对象</param>
        public void SendJsonMessage(object messageObj)
        {
            lock (_lockObject)
            {
                // Targets only the first client in the list. Because AddClient appends and
                // RemoveAll keeps the order, this is the earliest connection still registered.
                var client = _connectedClients.FirstOrDefault();
                if (client != null && client.WebSocketBehavior != null)
                {
                    try
                    {
                        string messageJson = JsonConvert.SerializeObject(messageObj);
                        client.WebSocketBehavior.Context.WebSocket.Send(messageJson);
                        Log($"JSON消息已发送到客户端: {client.ClientId}");
                    }
                    catch (Exception ex)
                    {
                        Log($"发送JSON消息失败: {ex.Message}");
                    }
                }
                else
                {
                    Log("没有可用的客户端连接，无法发送消息");
                }
            }
        }

        /// <summary>
        /// 更新服务器状态
        /// </summary>
        private void UpdateServerStatus()
        {
            if (_isRunning)
            {
                // Handlers receive the count read under the lock; nothing is raised while the
                // server is not marked running.
                ClientCountChanged?.Invoke(this, ConnectedClientCount);
            }
        }

        /// <summary>
        /// 发送日志消息
        /// </summary>
        private void Log(string message)
        {
            // Each message gets a local timestamp and a [WebSocket] tag; with no subscriber the
            // text is dropped.
            string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [WebSocket] {message}";
            LogMessageReceived?.Invoke(this, logMessage);
        }

        #endregion

        #region 内部类

        /// <summary>
        /// WebSocket客户端信息
        /// </summary>
        internal class WebSocketClientInfo
        {
            /// <summary>
            /// Guid string created in OnOpen; lookups and removal match on it.
            /// </summary>
            public string ClientId { get; set; }
            public string Endpoint { get; set; }
            /// <summary>
            /// The session object whose socket each send goes through.
            /// </summary>
            public WebSocketBehavior WebSocketBehavior { get; set; }
        }

        /// <summary>
        /// JSON WebSocket服务实现
        /// </summary>
        private class JsonWebSocketService : WebSocketBehavior
        {
            /// <summary>
            /// One service instance exists per connection, so these fields hold that connection's
            /// server and id.
            /// </summary>
            private WebSocketJsonServer _server;
            private string _clientId;
            public void SetServer(WebSocketJsonServer server)
            {
                _server = server;
            }

            /// <summary>
            /// Registers before sending the welcome, so the client is already in the list and
            /// reachable by SendJsonToClient when the welcome arrives.
            /// </summary>
            protected override void OnOpen()
            {
                // 生成唯一的客户端ID
                _clientId = Guid.NewGuid().ToString();

                string endpoint = Context.UserEndPoint.ToString();

                // 添加到客户端列表
                var clientInfo = new WebSocketClientInfo
                {
                    ClientId = _clientId,
                    Endpoint = endpoint,
                    WebSocketBehavior = this
                };

                _server.AddClient(clientInfo);
                _server.SendWelcomeMessage(this, _clientId);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Text frames go straight to HandleMessage; binary frames are decoded as UTF-8 and
                // handled the same way.
                if (e.IsText)
                {
                    _server.HandleMessage(_clientId, e.Data);
                }
                else if (e.IsBinary)
                {
                    // 如果接收到二进制数据，也转换为字符串处理
                    string messageString = System.Text.Encoding.UTF8.GetString(e.RawData);
                    _server.HandleMessage(_clientId, messageString);
                }
            }

            /// <summary>
            /// The entry is removed only here; OnError just logs, so the client stays in the list
            /// until its close event arrives.
            /// </summary>
            protected override void OnClose(CloseEventArgs e)
            {
                _server.Log($"WebSocket客户端已断开 - ClientId: {_clientId}, Code: {e.Code}, Reason: {e.Reason}");
                _server.RemoveClient(_clientId);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                _server.Log($"WebSocket错误 - ClientId: {_clientId}, 错误: {e.Message}");
            }
        }

        #endregion
    }

    /// <summary>
    /// JSON消息事件参数
    /// </summary>
    public class JsonMessageEventArgs : EventArgs
    {
        public string ClientId { get; set; }
        /// <summary>
        /// HandleMessage sets this to a Dictionary&lt;string, string&gt; of the top-level
        /// properties, while JsonString keeps the untouched text.
        /// </summary>
        public object Message { get; set; }
        public string JsonString { get; set; }
    }
}
