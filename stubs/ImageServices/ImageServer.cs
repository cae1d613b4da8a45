// Stand-in for the two image services that SelroRo calls, served on 127.0.0.1 at the port given:
// - the BFL Flux API: POST (any path) with x-key -> { id, polling_url }; polling_url says Pending,
//   then Ready with result.sample; the sample is the input image at the asked width x height,
//   tinted and labelled by the seed, in place of the generation;
// - a RunComfy deployment: POST /deployments/{id}/inference with a Bearer key -> { request_id,
//   status_url, result_url }; the status is in_queue, then succeeded; the result lists one image:
//   node 10's image with what reached the workflow (indices, prompts, reference) written on it.
// A request without a key is refused with 401, as the services do.
//   usage: ImageServices.exe PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public class ImageServer
{
    public class Received
    {
        public string Path, Key, Body;
    }

    class Job
    {
        public byte[] Png;
        public int Polls;
    }

    readonly HttpListener _listener = new HttpListener();
    readonly string _root;
    readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();

    /// <summary>Every submit that reached the server, in order.</summary>
    public readonly ConcurrentQueue<Received> Requests = new ConcurrentQueue<Received>();

    public ImageServer(int port)
    {
        _root = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(_root + "/");
    }

    static void Main(string[] args)
    {
        var server = new ImageServer(int.Parse(args[0]));
        server.Start();
        Console.WriteLine("image services on " + server._root);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Stop() => _listener.Close();

    void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url.AbsolutePath;
        try
        {
            if (request.HttpMethod == "POST") Submit(context, path);
            else if (path.StartsWith("/images/") && _jobs.TryGetValue(path.Substring(8), out var image))
                Reply(context, 200, "image/png", image.Png);
            else if (path == "/v1/get_result" && _jobs.TryGetValue(request.QueryString["id"] ?? "", out var flux))
            {
                bool ready = Interlocked.Increment(ref flux.Polls) > 1;
                Json(context, 200, new Dictionary<string, object>
                {
                    ["id"] = request.QueryString["id"],
                    ["status"] = ready ? "Ready" : "Pending",
                    ["result"] = ready ? new { sample = _root + "/images/" + request.QueryString["id"] } : null,
                });
            }
            else if (path.StartsWith("/deployments/") && path.EndsWith("/status") && _jobs.TryGetValue(RequestId(path), out var job))
                Json(context, 200, new { status = Interlocked.Increment(ref job.Polls) > 1 ? "succeeded" : "in_queue" });
            else if (path.StartsWith("/deployments/") && path.EndsWith("/result") && _jobs.ContainsKey(RequestId(path)))
                Json(context, 200, new { outputs = new Dictionary<string, object>
                {
                    ["9"] = new { images = new[] { new { url = _root + "/images/" + RequestId(path) } } }
                } });
            else Json(context, 404, new { detail = "not found" });
        }
        catch (Exception ex)
        {
            Json(context, 500, new { detail = ex.Message });
        }
    }

    void Submit(HttpListenerContext context, string path)
    {
        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        bool comfy = path.StartsWith("/deployments/") && path.EndsWith("/inference");
        string key = comfy ? (context.Request.Headers["Authorization"] ?? "").Replace("Bearer", "").Trim()
                           : context.Request.Headers["x-key"];
        Requests.Enqueue(new Received { Path = path, Key = key, Body = body });
        if (string.IsNullOrEmpty(key)) { Json(context, 401, new { detail = "missing API key" }); return; }

        string id = Guid.NewGuid().ToString("N");
        // One image at a time: libgdiplus can crash drawing text on several threads at once.
        lock (_jobs)
            using (var doc = JsonDocument.Parse(body))
                _jobs[id] = new Job { Png = comfy ? RenderComfy(doc.RootElement) : RenderFlux(doc.RootElement) };
        if (comfy)
        {
            string requests = _root + path.Substring(0, path.Length - "inference".Length) + "requests/" + id;
            Json(context, 200, new { request_id = id, status_url = requests + "/status", result_url = requests + "/result" });
        }
        else Json(context, 200, new { id, polling_url = _root + "/v1/get_result?id=" + id });
    }

    /// <summary>The input image at the asked size, tinted by a colour drawn from the seed.</summary>
    static byte[] RenderFlux(JsonElement body)
    {
        int width = body.GetProperty("width").GetInt32(), height = body.GetProperty("height").GetInt32();
        int seed = body.GetProperty("seed").GetInt32();
        var random = new Random(seed);
        using (var input = Decode(body.GetProperty("input_image").GetString()))
        using (var output = new Bitmap(width, height))
        using (var g = Graphics.FromImage(output))
        using (var tint = new SolidBrush(Color.FromArgb(120, random.Next(256), random.Next(256), random.Next(256))))
        using (var font = new Font(FontFamily.GenericSansSerif, 14))
        {
            g.DrawImage(input, 0, 0, width, height);
            g.FillRectangle(tint, 0, 0, width, height);
            g.DrawString("seed " + seed, font, Brushes.White, 8, 8);
            return Png(output);
        }
    }

    /// <summary>Node 10's image with the workflow inputs it was sent written on it.</summary>
    static byte[] RenderComfy(JsonElement body)
    {
        var overrides = body.GetProperty("overrides");
        var lines = new List<string>
        {
            "render style " + overrides.GetProperty("11").GetProperty("inputs").GetProperty("value"),
            "studio " + overrides.GetProperty("43").GetProperty("inputs").GetProperty("value"),
        };
        foreach (var node in overrides.EnumerateObject().Where(n => n.Name != "10" && n.Name != "11" && n.Name != "43"))
        {
            var inputs = node.Value.GetProperty("inputs");
            string text = node.Name == "22" ? "reference image" : inputs.GetProperty("value").ToString();
            lines.Add("node " + node.Name + ": " + (text.Length > 160 ? text.Substring(0, 160) + "..." : text));
        }
        using (var output = Decode(overrides.GetProperty("10").GetProperty("inputs").GetProperty("image").GetString()))
        using (var g = Graphics.FromImage(output))
        using (var band = new SolidBrush(Color.FromArgb(190, 20, 20, 24)))
        using (var font = new Font(FontFamily.GenericSansSerif, 13))
        {
            g.FillRectangle(band, 0, 0, output.Width, output.Height / 2);
            g.DrawString(string.Join("\n", lines), font, Brushes.White, new RectangleF(12, 12, output.Width - 24, output.Height / 2 - 24));
            return Png(output);
        }
    }

    /// <summary>{id} of /deployments/{deployment}/requests/{id}/...</summary>
    static string RequestId(string path) => path.Split('/')[4];

    static Bitmap Decode(string dataUri)
    {
        var bytes = Convert.FromBase64String(dataUri.Substring(dataUri.IndexOf(',') + 1));
        using (var decoded = new Bitmap(new MemoryStream(bytes))) return new Bitmap(decoded);
    }

    static byte[] Png(Bitmap bitmap)
    {
        using (var ms = new MemoryStream()) { bitmap.Save(ms, ImageFormat.Png); return ms.ToArray(); }
    }

    static void Json(HttpListenerContext context, int status, object value) =>
        Reply(context, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));

    static void Reply(HttpListenerContext context, int status, string type, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
