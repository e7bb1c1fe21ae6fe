/*
 * Reads a JWT's claims by base64-decoding its middle segment into a JObject; the generic overload
 * then maps that object onto a type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
public static class JwtDecoder
{
    public static JObject DecryptJWT(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Token cannot be null or empty");
        }

        try
        {
            // 替换Base64特殊字符
            token = token.Replace('_', '/').Replace('-', '+');

            // 分割token获取payload部分
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new ArgumentException("Invalid JWT token format");
            }

            var payload = parts[1];

            // 添加padding
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            // 解码payload
            var data = Convert.FromBase64String(payload);
            var jsonString = Encoding.UTF8.GetString(data);

            var jsonObject = JObject.Parse(jsonString);

            return jsonObject;
        }
        catch (Exception ex)
        {
            // Every failure inside the try, including the segment-count check, is rethrown wrapped
            // with the original as the inner exception; the null check above throws unwrapped.
            throw new Exception($"Failed to decrypt JWT: {ex.Message}", ex);
        }
    }

    // 泛型版本，可以直接反序列化为特定类型
    public static T DecryptJWT<T>(string token)
    {
        var jObject = DecryptJWT(token);
        return jObject.ToObject<T>();
    }
}
