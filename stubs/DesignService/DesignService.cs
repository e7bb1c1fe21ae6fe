// Replacement of the fire-protection design service and its file server (not to be had here):
// the endpoints the plug-in calls (API.cs), storing projects for real in a store folder.
// Usage: mono DesignService.exe <store folder> [http://127.0.0.1:5088/]
//   <store>/layers.json                 template layers (GetAllLayerInfos)
//   <store>/<PNo>/                      one folder a project: its uploaded drawings, and the
//   <store>/<PNo>/ServiceData.json      data the web design tool left there (GetServiceData)
//   GET /<path>                         serves <store>/<path>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class DesignService
{
    private readonly string _store;
    private readonly string _prefix;
    private readonly HttpListener _listener = new HttpListener();

    public DesignService(string store, string prefix)
    {
        _store = Path.GetFullPath(store);
        _prefix = prefix;
        Directory.CreateDirectory(_store);
        _listener.Prefixes.Add(prefix);
    }

    public static void Main(string[] args)
    {
        var service = new DesignService(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5088/");
        service.Start();
        Console.WriteLine($"设计服务: {service._prefix} 存储: {service._store}");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _listener.BeginGetContext(OnRequest, null);
    }

    public void Stop() => _listener.Close();

    private void OnRequest(IAsyncResult result)
    {
        HttpListenerContext context;
        try { context = _listener.EndGetContext(result); }
        catch (Exception) { return; }
        _listener.BeginGetContext(OnRequest, null);
        try
        {
            Handle(context);
        }
        catch (Exception ex)
        {
            Reply(context, 500, "text/plain", ex.Message);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url.AbsolutePath;
        if (request.HttpMethod == "GET")
        {
            string file = Path.Combine(_store, Uri.UnescapeDataString(path).TrimStart('/'));
            if (File.Exists(file)) Reply(context, 200, "application/octet-stream", File.ReadAllBytes(file));
            else Reply(context, 404, "text/plain", "not found");
            return;
        }
        byte[] body;
        using (var memory = new MemoryStream())
        {
            request.InputStream.CopyTo(memory);
            body = memory.ToArray();
        }
        if (path == "/api/Jd_Project/UploadProjectDwg")
        {
            UploadProjectDwg(context, body);
            return;
        }
        var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
        switch (path)
        {
            case "/api/Jd_Project/CreateSubProject": Json(context, CreateSubProject(form)); break;
            case "/api/Jd_Project/GetServiceData": Json(context, GetServiceData(form["PNo"])); break;
            case "/api/Jd_Project/GetAllLayerInfos": Json(context, GetAllLayerInfos()); break;
            case "/api/Jd_Project/SaveCurrentDwg": Json(context, SaveCurrentDwg(form["PNo"])); break;
            default: Reply(context, 404, "text/plain", "not found"); break;
        }
    }

    /// <summary>A token that is no JWT, or whose exp has passed, answers -2 (login again).</summary>
    private object CreateSubProject(NameValueCollection form)
    {
        if (!IsValidToken(form["Token"]))
            return new { code = -2, msg = "Token已过期", data = (string)null };
        int number = Directory.GetDirectories(_store).Select(d => int.TryParse(Path.GetFileName(d), out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        string pNo = number.ToString();
        Directory.CreateDirectory(Path.Combine(_store, pNo));
        File.WriteAllText(Path.Combine(_store, pNo, "project.json"),
            JsonConvert.SerializeObject(form.AllKeys.Where(k => k != "Token").ToDictionary(k => k, k => form[k]), Formatting.Indented));
        return new { code = 0, data = pNo };
    }

    private static bool IsValidToken(string token)
    {
        try
        {
            string payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return token.Split('.').Length == 3
                && (claims["exp"] == null || (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Stores the uploaded file in the project's folder and answers its URL, in multipart/form-data.</summary>
    private void UploadProjectDwg(HttpListenerContext context, byte[] body)
    {
        var fields = new Dictionary<string, string>();
        byte[] file = null;
        string fileName = null;
        string boundary = "--" + context.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
        var latin1 = Encoding.GetEncoding("ISO-8859-1");
        foreach (string part in latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
        {
            int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) continue;
            string headers = part.Substring(0, split);
            string value = part.Substring(split + 4);
            if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
            string name = Between(headers, "name=", ";").Trim('"');
            if (headers.Contains("filename="))
            {
                fileName = Path.GetFileName(Between(headers, "filename=", ";").Trim('"'));
                file = latin1.GetBytes(value);
            }
            else
            {
                fields[name] = Encoding.UTF8.GetString(latin1.GetBytes(value));
            }
        }
        string folder = Path.Combine(_store, fields["PNo"]);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, fileName), file);
        const string separator = "stand-in-boundary";
        string answer = $"--{separator}\r\nContent-Disposition: form-data; name=\"Code\"\r\n\r\n0\r\n"
                      + $"--{separator}\r\nContent-Disposition: form-data; name=\"Data\"\r\n\r\n{_prefix}{fields["PNo"]}/{Uri.EscapeDataString(fileName)}\r\n"
                      + $"--{separator}--\r\n";
        Reply(context, 200, "multipart/form-data; boundary=" + separator, answer);
    }

    private static string Between(string text, string start, string end)
    {
        int from = text.IndexOf(start, StringComparison.Ordinal) + start.Length;
        int to = text.IndexOfAny(new[] { end[0], '\r', '\n' }, from);
        return to < 0 ? text.Substring(from) : text.Substring(from, to - from);
    }

    /// <summary>The ServiceDataResponse the web design tool left in the project; empty lists when there is none.</summary>
    private object GetServiceData(string pNo)
    {
        string file = Path.Combine(_store, pNo ?? "", "ServiceData.json");
        object data = File.Exists(file)
            ? JToken.Parse(File.ReadAllText(file))
            : (object)new { PipeCurveInfos = new object[0], AutoLabelDatas = new object[0], PositionDatas = new object[0] };
        return new { code = 0, data };
    }

    private object GetAllLayerInfos()
    {
        string file = Path.Combine(_store, "layers.json");
        return new { code = 0, data = File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : new JArray() };
    }

    /// <summary>Names the project's newest drawing by its path on the file server.</summary>
    private object SaveCurrentDwg(string pNo)
    {
        var newest = new DirectoryInfo(Path.Combine(_store, pNo ?? "")).GetFiles("*.dwg").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (newest == null) return new { code = -1, msg = "没有图纸", data = (string)null };
        return new { code = 0, data = $"C:\\iis\\fileserver\\{pNo}\\{newest.Name}" };
    }

    private static void Json(HttpListenerContext context, object value) => Reply(context, 200, "application/json", JsonConvert.SerializeObject(value));

    private static void Reply(HttpListenerContext context, int status, string contentType, string text) => Reply(context, status, contentType, Encoding.UTF8.GetBytes(text));

    private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
