using Newtonsoft.Json;

namespace AutoCAD.Service
{
    /// <summary>
    /// API统一响应模型
    /// </summary>
    /// <typeparam name="T">数据类型</typeparam>
    public class ApiResponse<T>
    {
        /// <summary>
        /// 响应码 (0表示成功)
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// 响应消息
        /// </summary>
        [JsonProperty("msg")]
        public string Message { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }

        /// <summary>
        /// 额外信息
        /// </summary>
        [JsonProperty("extras")]
        public string Extras { get; set; }

        /// <summary>
        /// 响应时间戳
        /// </summary>
        [JsonProperty("time")]
        public long Time { get; set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess => Code == 0;
    }

    /// <summary>
    /// Token数据模型
    /// </summary>
    public class TokenData
    {
        /// <summary>
        /// 访问令牌
        /// </summary>
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        /// <summary>
        /// 刷新令牌
        /// </summary>
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// 会话ID
        /// </summary>
        [JsonProperty("sessionId")]
        public long SessionId { get; set; }

        /// <summary>
        /// 额外信息
        /// </summary>
        [JsonProperty("extra")]
        public string Extra { get; set; }
    }

    /// <summary>
    /// 简单API响应模型（用于简单的成功/失败判断）
    /// </summary>
    public class SimpleApiResponse
    {
        /// <summary>
        /// 响应码 (200表示成功)
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// 响应消息
        /// </summary>
        [JsonProperty("msg")]
        public string Message { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        [JsonProperty("data")]
        public string Data { get; set; }

        /// <summary>
        /// 响应时间戳
        /// </summary>
        [JsonProperty("time")]
        public long Time { get; set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess => Code == 200;
    }
}
