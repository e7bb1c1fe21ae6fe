/*
 * Loads environment settings from a JSON file next to the plugin assembly and serves the five
 * endpoint values of the active environment. If the file is absent, it is first created with
 * defaults. The static constructor calls LoadConfig on first use of any member, which fills the
 * shared _config dictionary and sets _currentEnv from the file's curEnv key. The getters look up
 * environments[_currentEnv] on every read, so SwitchEnvironment changes their answers at once. A
 * later LoadConfig call resets the active name to the file's value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

public static class ConfigManager
{
    /// <summary>
    /// Holds the Dictionary&lt;string, object&gt; produced by JavaScriptSerializer. It is typed
    /// dynamic, so its indexers bind at run time. If reading or parsing the file fails it stays
    /// null, and every lookup through it then throws.
    /// </summary>
    private static dynamic _config;
    private static string _currentEnv;

    static ConfigManager()
    {
        LoadConfig();
    }

    public static void LoadConfig()
    {
         // With no active document there is no editor, and a failure is then not shown.
         Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        Assembly assembly = Assembly.GetExecutingAssembly(); // 获取当前执行的程序集
        FileInfo dllFile = new FileInfo(assembly.Location);
        // The file sits in the same folder as the loaded DLL, not in the working directory, so
        // each installed copy of the plugin reads its own settings.
        String configPath = dllFile.DirectoryName + "\\ConfigManager.json";
        try
        {
            if (!File.Exists(configPath))
            {
                CreateDefaultConfig(configPath);
            }
            string jsonText = File.ReadAllText(configPath, Encoding.UTF8);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            _config = serializer.Deserialize<Dictionary<string, object>>(jsonText);
            // The file must contain a curEnv key. If it is missing, this line throws and control
            // goes to the catch: _config is already filled, but _currentEnv stays null.
            _currentEnv = _config["curEnv"].ToString();

            Console.WriteLine($"配置文件加载成功，当前环境: {_currentEnv}");
        }
        catch(Exception ex)
        {
            ed?.WriteMessage(ex.Message);
        }
        
    }

    // 创建默认配置文件
    private static void CreateDefaultConfig(string path)
    {
        // The inner Dictionary<string, string> tables are written out as JSON objects. When read
        // back they come out as Dictionary<string, object>, which is the shape
        // GetCurrentEnvironment casts to.
        var defaultConfig = new Dictionary<string, object>
        {
            ["curEnv"] = "production",
            ["environments"] = new Dictionary<string, object>
            {
                ["production"] = new Dictionary<string, string>
                {
                    ["Login"] = "https://work.designcloud.example",
                    ["Project"] = "https://aigc.designcloud.example/fireFightingWebTwoTest",
                    ["AIGCApi"] = "https://api-aigc.designcloud.example",
                    ["InsertCad"] = "https://file-aigc.designcloud.example/",
                    ["DownLoadDwgPathPre"] = "\\\\10.206.12.2\\data\\cloud.file.v2\\"
                },
                ["development"] = new Dictionary<string, string>
                {
                    ["Login"] = "http://192.168.15.112:3003",
                    ["Project"] = "http://cloud.devserver.example/fireFightingWebTwo",
                    ["AIGCApi"] = "http://api.devserver.example",
                    ["InsertCad"] = "http://file.devserver.example",
                    ["DownLoadDwgPathPre"] = "C:\\iis\\fileserver\\"
                },
                ["local"] = new Dictionary<string, string>
                {
                    ["Login"] = "http://192.168.15.112:3003",
                    ["Project"] = "http://192.168.15.112:8080/fireFightingWebTwoTest",
                    ["AIGCApi"] = "https://localhost:44326",
                    ["InsertCad"] = "http://file.devserver.example",
                    ["DownLoadDwgPathPre"] = "C:\\iis\\fileserver\\"
                }
            }
        };

        // 序列化为 JSON
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string jsonText = serializer.Serialize(defaultConfig);
        // 保存到文件
        File.WriteAllText(path, jsonText, Encoding.UTF8);
        Console.WriteLine("已创建默认配置文件 ConfigManager.json");
    }

    // 获取当前环境的配置项
    private static Dictionary<string, object> GetCurrentEnvironment()
    {
        // Makes two lookups: first the environments table, then the entry named by _currentEnv.
        // For curEnv "development" this returns the development table, and the Login property then
        // reads its Login value. A name with no entry throws KeyNotFoundException. An entry that
        // is not an object yields null, so the caller's indexer fails.
        return (_config["environments"] as Dictionary<string, object>)[_currentEnv] as Dictionary<string, object>;
    }

    // 常用的配置属性快捷访问
    public static string Login => GetCurrentEnvironment()["Login"].ToString();
    public static string Project => GetCurrentEnvironment()["Project"].ToString();
    public static string AIGCApi => GetCurrentEnvironment()["AIGCApi"].ToString();
    public static string InsertCad => GetCurrentEnvironment()["InsertCad"].ToString();
    public static string DownLoadDwgPathPre => GetCurrentEnvironment()["DownLoadDwgPathPre"].ToString();

    // 切换环境
    public static void SwitchEnvironment(string newEnv)
    {
        // Only names already under environments are accepted, for example "development" in the
        // default file. An unknown name is logged and the active environment stays as it was. The
        // change lives in memory only and is not written back to the file.
        if ((_config["environments"] as Dictionary<string, object>).ContainsKey(newEnv))
        {
            _currentEnv = newEnv;
            Console.WriteLine($"已切换到环境: {newEnv}");
        }
        else
        {
            Console.WriteLine($"环境不存在: {newEnv}");
        }
    }

    // 获取所有可用环境
    public static List<string> GetAvailableEnvironments()
    {
        // Copies the keys into a new list, so callers can change the list without touching the
        // loaded configuration.
        return new List<string>((_config["environments"] as Dictionary<string, object>).Keys);
    }
    public static String GetCurrentEnvironments()
    {
        return _currentEnv;
    }
}
