/*
 * Wraps the server endpoints the plugin calls. Most methods post a string dictionary as a form to
 * a path under the configured base address through HttpUtil, then either return the raw body or
 * deserialize it with Newtonsoft.Json into an ApiResponse wrapper. The sign-in and token calls
 * instead post JSON to fixed absolute addresses. Error handling varies by method: some let
 * HttpUtil's exceptions reach the caller, while GenerateP2D, GetServiceData and InsertCurrentDwgEx
 * catch everything and return a fallback value. InsertCurrentDwgEx does not use HttpUtil; it uses
 * the nested TimeoutWebClient with its own long timeout.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using AutoCAD.Service;
using MultipartDataMediaFormatter.Infrastructure;
using Autodesk.AutoCAD.EditorInput;
using static AutoCAD.Service.Common;
using AutoCAD.Service.Data;
using Newtonsoft.Json;

namespace CadPin1
{
    /// <summary>
    /// AutoCAD Web API服务
    /// </summary>
   public class API
    {
        /// <summary>
        /// Read once, when the class is first used, so a later change to ConfigManager.AIGCApi does
        /// not affect these calls.
        /// </summary>
        private static string baseUri = ConfigManager.AIGCApi;

        /// <summary>
        /// Used by GetSignin and GetToKen; unlike the other calls, these addresses do not depend on
        /// baseUri.
        /// </summary>
        private static string signin = "https://api-work.dev.example/api/auth/signin";
        private static string toKenUrl = "https://api-work.dev.example/api/auth/token/stash";

        /// <summary>
        /// Sends no request; it only writes an empty line to the console.
        /// </summary>
        public static void Login()
        {
            Console.WriteLine("");
        }


        public static string GetSpecifyKnowledgeDocuments(Dictionary<string, string> param)
        {
            // Returns the raw body unparsed; any HttpUtil exception, including a timeout, reaches
            // the caller.
            return HttpUtil.PostForm(baseUri + "/api/JdV2_Diagram/GetSpecifyKnowledgeDocuments", param);
        }


        public static string CreateToKenSubProject(Dictionary<string, string> param)
        {
            return HttpUtil.PostForm(baseUri + "/api//auth/token/stash", param);
        }

        /// <summary>
        ///  创建子工程
        /// </summary>
        public static ApiResponse<string> CreateSubProject(Dictionary<string, string> param)
        {
            // PostForm throws on a non-success status or a timeout, so deserialization only runs
            // on a success body; a body that is not valid JSON makes DeserializeObject throw to
            // the caller.
            string postResult = HttpUtil.PostForm(baseUri + "/api/Jd_Project/CreateSubProject", param);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<string>>(postResult);
        }

        public static string GetTrimmingDwg(Dictionary<string, string> param)
        {
            return HttpUtil.PostForm(baseUri + "/api/Jz_DetailDrawing/GenerateAreaExampleDrawingPluginVersion", param);
        }


        public static ApiResponse<TokenData> GetSignin(Dictionary<string, string> param)
        {
            // With no headers passed, the dictionary is serialized as a flat JSON object such as
            // {"user":"a"} and sent with PostJson's default application/json-patch+json type.
            string postResult = HttpUtil.PostJson(signin, param);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<TokenData>>(postResult);
        }


        public static SimpleApiResponse GetToKen(Dictionary<string, string> param)
        {
            string postResult = HttpUtil.PostJson(toKenUrl, param);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<SimpleApiResponse>(postResult);
        }

        public static ApiResponse<string> GenerateP2D(HttpFile httpFile, Dictionary<string, string> param)
        {
            try
            {
                // PostFormWithFile creates its own client, so the 3-second shared timeout in
                // HttpUtil does not apply to this upload.
                string postResult = HttpUtil.PostFormWithFile(baseUri + "/api/Jd_Project/UploadProjectDwg", param, httpFile);

                return Common.ParseMultipartResponse(postResult);
            }catch (Exception ex)
            {
                // Any failure, whether from transport, status or parsing, is reported as Code -1
                // with null Data instead of being thrown.
                return new ApiResponse<string> { Code = -1, Data = null };
            }
        }


        /// <summary>
        /// 获取服务数据信息
        /// </summary>
        public static ServiceDataResponse GetServiceData(Dictionary<string, string> param)
        {

            try
            {
                string postResult = HttpUtil.PostForm(baseUri + "/api/Jd_Project/GetServiceData", param);

                return ParseServiceData(postResult);
            }catch (Exception ex)
            {
                // Also catches ParseServiceData's rethrow, so callers always get a non-null
                // response; this fallback fills only the two lists and leaves PositionDatas at the
                // type's default.
                return new ServiceDataResponse { PipeCurveInfos = new List<PipeCurveInfo>(), AutoLabelDatas = new List<AutoLabelData>() };
            }
        }


        /// <summary>
        /// 解析自动标注数据
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static ServiceDataResponse ParseServiceData(string response)
        {
            try
            {
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<ServiceDataResponse>>(response);
                // The null-conditional covers a body of "null", which deserializes to a null
                // result, as well as a missing Data; both give empty lists, so callers can iterate
                // without null checks.
                if (result?.Data != null)
                {
                    return result.Data;
                }
                else
                {
                    return new ServiceDataResponse
                    {
                        PipeCurveInfos = new List<PipeCurveInfo>(),
                        AutoLabelDatas = new List<AutoLabelData>(),
                        PositionDatas = new List<PositionData>(),
                    };
                }
            }
            catch (Exception ex)
            {
                // Wraps any deserialization error in a plain Exception that carries only the
                // message text. GetServiceData swallows it, but direct callers receive it.
                throw new Exception("解析服务数据失败: " + ex.Message);
            }
        }

        public static ApiResponse<List<TemplateLayer>> GetAllLayerInfos(Dictionary<string, string> param)
        {
            string postResult = HttpUtil.PostForm(baseUri + "/api/Jd_Project/GetAllLayerInfos", param);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<List<TemplateLayer>>>(postResult);
        }

 
        /// <summary>
        /// 插入Dwg
        /// </summary>
        public static ApiResponse<string> InsertCurrentDwgEx(Dictionary<string, string> param)
        {
            try
            {
                string url = baseUri + "/api/Jd_Project/SaveCurrentDwg";

                // This dedicated WebClient bounds the save call by TimeoutWebClient's timeout
                // instead of HttpUtil's shared client timeout.
                using (var client = new TimeoutWebClient(600000)) // 10分钟超时
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Headers[HttpRequestHeader.Accept] = "application/json";

                    // Builds the urlencoded body by hand: each key and value is percent-escaped
                    // and the pairs are joined with '&'. For example, {"name":"a b","id":"1"}
                    // becomes name=a%20b&id=1. A null value makes EscapeDataString throw, and the
                    // catch below turns that into a null result.
                    string formData = string.Join("&", param.Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value)));
                    string responseJson = client.UploadString(url, "POST", formData);

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<string>>(responseJson);
                }
            }
            catch (Exception ex)
            { 
                // On any failure, including a timeout or a non-success status (which UploadString
                // raises as WebException), callers receive null instead of an ApiResponse.
                return null;
            }
        }


        /// <summary>
        /// 自定义超时WebClient类
        /// </summary>
        public class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// Milliseconds; applied to every request this client creates.
            /// </summary>
            private readonly int _timeout;

            public TimeoutWebClient(int timeout = 600000)
            {
                _timeout = timeout;
            }

            /// <summary>
            /// WebClient calls this for each request, which makes it the hook for request settings
            /// that WebClient does not expose itself.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    // Timeout bounds the wait for the response. ReadWriteTimeout below separately
                    // bounds stream reads and writes; its default of five minutes would otherwise
                    // cut off a longer transfer.
                    request.Timeout = _timeout;

                    // 设置更详细的超时参数
                    if (request is HttpWebRequest httpRequest)
                    {
                        httpRequest.ReadWriteTimeout = _timeout;
                        // Disabling keep-alive opens a new connection per request.
                        // Expect100Continue is set on the ServicePoint, which all requests to the
                        // same host share, so it also changes them: the body is sent without
                        // waiting for a 100-Continue reply.
                        httpRequest.KeepAlive = false;
                        httpRequest.ProtocolVersion = HttpVersion.Version11;
                        httpRequest.ServicePoint.Expect100Continue = false;
                    }
                }
                return request;
            }
        }
    }
}
