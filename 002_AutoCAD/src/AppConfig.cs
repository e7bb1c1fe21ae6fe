/*
 * Holds a fixed table of service endpoints and one file-share path prefix for three deployment
 * environments. Each property under Api chooses its value with a switch on a single environment
 * constant. The switch runs again on every read, but the constant is readonly and set where it is
 * declared, so the answers never change during a run. Moving to another environment means editing
 * that field and rebuilding.
 */
using System;

public static class AppConfig
{
    // 环境枚举
    public enum Environment
    {
        /// <summary>
        /// Inside AppConfig the name Environment refers to this nested enum and hides
        /// System.Environment, so code here would need the full name to reach the system class.
        /// </summary>
        Production,
        Development,
        Local
    }

    // 当前环境
    private static readonly Environment CurrentEnvironment = Environment.Development;

    // API地址配置
#region 路径 
    public static class Api
    {
        public static string Login
        {
            get
            {
                // The default arm fires only for a value outside the three named members, such as
                // one cast from an integer. It falls back to the Production value, and the other
                // four properties follow the same pattern.
                switch (CurrentEnvironment)
                {
                    case Environment.Production:
                        return "https://work.designcloud.example";
                    case Environment.Development:
                        return "http://192.168.15.112:3003";
                    case Environment.Local:
                        return "http://192.168.15.112:3003";
                    default:
                        return "https://work.designcloud.example";
                }
            }
        }

        /// <summary>
        /// Here Local differs from Development. In Login, InsertCad and DownLoadDwgPathPre,
        /// Development and Local return the same value.
        /// </summary>
        public static string Project
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case Environment.Production:
                        return "https://aigc.designcloud.example";
                    case Environment.Development:
                        return "http://cloud.devserver.example";
                    case Environment.Local:
                        return "http://192.168.15.112:8080";
                    default:
                        return "https://aigc.designcloud.example";
                }
            }
        }
        public static string AIGCApi
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case Environment.Production:
                        return "https://api-aigc.designcloud.example";
                    case Environment.Development:
                        return "http://api.devserver.example";
                    case Environment.Local:
                        return "https://localhost:44326";
                    default:
                        return "https://api-aigc.designcloud.example";
                }
            }
        }

        public static string InsertCad
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case Environment.Production:
                        return "https://file-aigc.designcloud.example/";
                    case Environment.Development:
                        return "http://file.devserver.example";
                    case Environment.Local:
                        return "http://file.devserver.example";
                    default:
                        return "https://file-aigc.designcloud.example/";
                }
            }
        }

        /// <summary>
        /// Unlike the other properties, this is a file-system prefix and not a URL. It is a network
        /// share in Production and a local drive folder otherwise. Each value ends in a backslash,
        /// so a relative file name can be appended directly.
        /// </summary>
        public static string DownLoadDwgPathPre
        {
            get
            {
                switch (CurrentEnvironment)
                {
                    case Environment.Production:
                        return "\\\\10.206.12.2\\data\\cloud.file.v2\\";
                    case Environment.Development:
                        return "C:\\iis\\fileserver\\";
                    case Environment.Local:
                        return "C:\\iis\\fileserver\\";
                    default:
                        return "\\\\10.206.12.2\\data\\cloud.file.v2\\";
                }
            }
        }

    }
#endregion
}
