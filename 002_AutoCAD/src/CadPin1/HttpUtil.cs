/*
 * Synchronous HTTP helpers built on one shared static HttpClient. Each method builds a request
 * message, adds optional headers, blocks on SendAsync with GetAwaiter().GetResult(), and returns
 * the response body as a string. Non-success statuses and transport errors are rethrown as a plain
 * Exception whose message names the verb and keeps the original as InnerException. The shared
 * client starts with a 3-second timeout; SetTimeout replaces it with a new client that keeps the
 * default headers, and SetDefaultHeader and Dispose act on whichever client is current.
 * PostFormWithFile is the exception to all of this: it creates its own client per call and does
 * not wrap errors.
 */
using MultipartDataMediaFormatter.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace CadPin1
{
    public class HttpUtil
    {
        /// <summary>
        /// Used by every method except PostFormWithFile; it is not readonly because SetTimeout
        /// replaces it.
        /// </summary>
        private static HttpClient _httpClient;
        /// <summary>
        /// Seconds. Until SetTimeout raises it, any request slower than 3 seconds ends in a
        /// TaskCanceledException, which the calling method wraps.
        /// </summary>
        private static readonly int _defaultTimeout = 3;

        static HttpUtil()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(_defaultTimeout);
        }

        #region GET 请求

        /// <summary>
        /// 发送 GET 请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="headers">可选：自定义请求头</param>
        /// <returns>返回字符串</returns>
        public static string Get(string url, Dictionary<string, string> headers = null)
        {
            try
            {
                // The headers go on the request, not on the client, so they apply to this call
                // only. Headers.Add rejects content headers such as Content-Type, and the catch
                // wraps that error.
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            request.Headers.Add(kv.Key, kv.Value);
                        }
                    }

                    // Blocks the calling thread until the response arrives.
                    // GetAwaiter().GetResult() rethrows the original exception instead of an
                    // AggregateException, so the wrapped message shows the real cause.
                    var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including EnsureSuccessStatusCode's HttpRequestException, becomes
                // a plain Exception with the original kept as InnerException.
                throw new Exception("GET 请求失败: " + ex.Message, ex);
            }
        }
        #endregion

        #region POST 请求（JSON）

        /// <summary>
        /// 发送 POST JSON 请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="data">要发送的对象（自动序列化为 JSON）</param>
        /// <param name="headers">可选：自定义请求头（Content-Type 会被自动覆盖）</param>
        /// <returns>返回字符串</returns>
        public static string PostJson(string url, object data, Dictionary<string, string> headers = null)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            // Content-Type is skipped here because request headers reject it; it
                            // is applied to the content object further down instead.
                            if (kv.Key.ToLower() != "content-type")
                            {
                                request.Headers.Add(kv.Key, kv.Value);
                            }
                        }
                    }

                    string json = JsonConvert.SerializeObject(data);
                    // Media type used when the caller passes no Content-Type header.
                    var content = new StringContent(json, Encoding.UTF8, "application/json-patch+json");

                    // 如果指定了 Content-Type（不区分大小写）就自动调整
                    string contentType = headers?.FirstOrDefault(kv => kv.Key.ToLower() == "content-type").Value;
                    // FirstOrDefault on a dictionary with no match yields a default pair whose
                    // Value is null, so contentType is null both when headers is null and when it
                    // lacks the key. For example, {"Content-Type":"application/json"} replaces the
                    // default type.
                    if (contentType != null)
                    {
                        content = new StringContent(json, Encoding.UTF8, contentType);
                    }

                    request.Content = content;

                    var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();

                    // The status is checked by hand, so the message carries only the status code
                    // and the response body is discarded.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"HTTP错误: {response.StatusCode}");
                    }

               
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("POST JSON请求失败: " + ex.Message, ex);
            }
        }


        #endregion

        #region POST 表单请求

        /// <summary>
        /// 发送 POST 表单请求（application/x-www-form-urlencoded）
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="formData">表单参数</param>
        /// <param name="headers">可选：自定义请求头</param>
        /// <returns>返回字符串</returns>
        public static string PostForm(string url, Dictionary<string, string> formData, Dictionary<string, string> headers = null)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            request.Headers.Add(kv.Key, kv.Value);
                        }
                    }

                    // Encodes the pairs as application/x-www-form-urlencoded. A null formData
                    // makes the constructor throw, and that error surfaces wrapped by the catch
                    // below.
                    var content = new FormUrlEncodedContent(formData);
                    request.Content = content;

                    // Shares the 3-second client, so slow endpoints called this way time out
                    // unless SetTimeout has raised the limit.
                    var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"HTTP错误: {response.StatusCode}");
                    }

                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("POST 表单请求失败: " + ex.Message, ex);
            }
        }
        #endregion


        #region PUT 请求

        /// <summary>
        /// 发送 PUT 请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="jsonData">JSON数据</param>
        /// <param name="headers">可选：自定义请求头</param>
        /// <returns>返回字符串</returns>
        public static string PutJson(string url, string jsonData, Dictionary<string, string> headers = null)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Put, url))
                {
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            request.Headers.Add(kv.Key, kv.Value);
                        }
                    }

                    // jsonData is sent exactly as given, unlike PostJson, which serializes an
                    // object.
                    request.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                    var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("PUT 请求失败: " + ex.Message, ex);
            }
        }

        #endregion

        /// <summary>
        /// 发送 POST 请求，包含文件和表单数据
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="formData">表单参数</param>
        /// <param name="httpFile">文件对象</param>
        /// <returns>返回字符串</returns>
        public static string PostFormWithFile(string url, Dictionary<string, string> formData, HttpFile httpFile)
        {
            // A per-call client with HttpClient's default 100-second timeout. It ignores
            // SetTimeout and the shared default headers, and is disposed after the call.
            using (HttpClient client = new HttpClient())
            {
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    // 添加表单字段
                    foreach (var keyValue in formData)
                    {
                        // Each form field becomes its own multipart part, named by its key.
                        content.Add(new StringContent(keyValue.Value), keyValue.Key);
                    }

                    // 添加文件
                    var fileContent = new ByteArrayContent(httpFile.Buffer);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(httpFile.MediaType);
                    // The file part is named "File" and carries the given file name. Buffer and
                    // MediaType must be set, or the ByteArrayContent or header constructor throws.
                    content.Add(fileContent, "File", httpFile.FileName);

                    // 发送请求并返回结果，服务端返回错误状态时抛出异常
                    HttpResponseMessage response = client.PostAsync(url, content).Result;
                    // This method has no catch: a bad status raises HttpRequestException here, and
                    // transport errors come out of .Result as AggregateException, both reaching
                    // the caller directly.
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// 发送 DELETE 请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="headers">可选：自定义请求头</param>
        /// <returns>返回字符串</returns>
        public static string Delete(string url, Dictionary<string, string> headers = null)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Delete, url))
                {
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            request.Headers.Add(kv.Key, kv.Value);
                        }
                    }

                    // Same blocking pattern and shared timeout as Get; a non-success status throws
                    // and is wrapped below.
                    var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("DELETE 请求失败: " + ex.Message, ex);
            }
        }

        #region 辅助方法

        /// <summary>
        /// 设置请求超时时间（秒）
        /// </summary>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        public static void SetTimeout(int timeoutSeconds)
        {
            // 已发出过请求的客户端不能再改超时，换用新客户端并沿用默认请求头
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            // Copies the name and values of each default header; TryAddWithoutValidation adds them
            // without re-validating values the old client already accepted.
            foreach (var header in _httpClient.DefaultRequestHeaders)
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
            _httpClient = client;
        }

        /// <summary>
        /// 设置默认请求头
        /// </summary>
        /// <param name="name">头名称</param>
        /// <param name="value">头值</param>
        public static void SetDefaultHeader(string name, string value)
        {
            // Removing before adding turns this into a replace; Add alone would append a second
            // value to an existing name.
            _httpClient.DefaultRequestHeaders.Remove(name);
            _httpClient.DefaultRequestHeaders.Add(name, value);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public static void Dispose()
        {
            // After disposal, the methods that use the shared client fail with
            // ObjectDisposedException, which their catch blocks wrap.
            _httpClient?.Dispose();
        }
        #endregion
    }
}
