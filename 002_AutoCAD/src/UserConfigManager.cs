/*
 * Keeps a user name and token in a small JSON file in the system temp folder, so they survive
 * between sessions. The constructor builds the path and loads the file at once, and writes an
 * empty file if none exists. SetUserData and ClearUserData change the in-memory UserConfig and
 * immediately rewrite the file. Read and write errors are only logged, which can leave an empty
 * configuration in memory, or in-memory changes that the file does not match.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

// 配置数据类
public class UserConfig
{
    [JsonProperty("UserName")]
    public string UserName { get; set; } = string.Empty;
    
    /// <summary>
    /// The JSON key is spelled ToKen while the property is Token. The attribute maps one to the
    /// other, so existing files must keep that spelling.
    /// </summary>
    [JsonProperty("ToKen")]
    public string Token { get; set; } = string.Empty;
}

// 配置管理器
public class UserConfigManager
{
    private readonly string _configPath;
    private UserConfig _config;

    public UserConfigManager(string configPath = "\\PluginUserInfo.json")
    {
        _configPath = Path.GetTempPath() + configPath;
        _config = new UserConfig();
        // The file is read only here in the constructor. Each instance reflects the file as it was
        // at creation, and two instances do not see each other's later changes.
        LoadConfig();
    }

    /// <summary>
    /// 加载配置文件
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                string jsonContent = File.ReadAllText(_configPath);
                _config = JsonConvert.DeserializeObject<UserConfig>(jsonContent);
                
                // 如果反序列化失败，创建新的配置对象
                if (_config == null)
                {
                    // DeserializeObject returns null for empty or "null" content. A fresh empty
                    // config then replaces it without rewriting the file.
                    _config = new UserConfig();
                }
            }
            else
            {
                // 文件不存在，创建新的配置对象并保存
                _config = new UserConfig();
                SaveConfig();
                Console.WriteLine($"创建新的配置文件: {_configPath}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"加载配置文件失败: {ex.Message}");
            // Malformed JSON or an unreadable file ends up here. The user is treated as having no
            // stored data, and the file keeps its old contents until the next save.
            _config = new UserConfig();
        }
    }

    /// <summary>
    /// 保存配置文件
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            string jsonContent = JsonConvert.SerializeObject(_config, Formatting.Indented);
            File.WriteAllText(_configPath, jsonContent);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"保存配置文件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 设置用户数据
    /// </summary>
    /// <param name="userName">用户名</param>
    /// <param name="token">Token</param>
    public void SetUserData(string userName, string token)
    {
        // Null arguments are stored as empty strings, so this path never saves null. The log line
        // prints the name but not the token.
        _config.UserName = userName ?? string.Empty;
        _config.Token = token ?? string.Empty;
        SaveConfig();
        Console.WriteLine($"用户数据已保存: UserName='{userName}'");
    }

    /// <summary>
    /// 清空用户数据
    /// </summary>
    public void ClearUserData()
    {
        _config.UserName = string.Empty;
        _config.Token = string.Empty;
        SaveConfig();
        Console.WriteLine("用户数据已清空");
    }

    /// <summary>
    /// 检查是否有用户数据
    /// </summary>
    /// <returns>true表示有数据，false表示没有数据</returns>
    public bool HasUserData()
    {
        // Returns true when either field has visible text, for example an empty name with token
        // "abc". Fields that are null, for instance from explicit nulls in the file, count as no
        // data.
        return !string.IsNullOrWhiteSpace(_config.UserName) || !string.IsNullOrWhiteSpace(_config.Token);
    }

    /// <summary>
    /// 获取用户名
    /// </summary>
    /// <returns>用户名</returns>
    public string GetUserName()
    {
        return _config.UserName;
    }

    /// <summary>
    /// 获取Token
    /// </summary>
    /// <returns>Token</returns>
    public string GetToken()
    {
        return _config.Token;
    }

    /// <summary>
    /// 获取配置文件路径
    /// </summary>
    /// <returns>配置文件完整路径</returns>
    public string GetFilePath()
    {
        return _configPath;
    }
}
