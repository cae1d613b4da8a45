/*
 * Tests FluxClient and StudioClient against ScriptedServer listeners whose answers each test
 * scripts by request path and body. The clients are pointed at these listeners through BFL_API_URL
 * or RUNCOMFY_API_BASE. Deployment builds a RunComfy-like server that tells concurrent renders
 * apart by the single byte each one sends as its capture. That byte is read from node 10's data
 * URI, and the server routes status and result answers by it. Render sends a one-byte StudioClient
 * render, and Image writes a result body listing zero or one image URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelroRo;
using Xunit;
using sd = System.Drawing;

/// <summary>The rules of the two service clients, against a test-only listener that answers as each case needs.</summary>
public class ClientTests
{
    /// <summary>
    /// A 4x4 blank PNG, built once; the tests compare the clients' returned bytes with it exactly.
    /// </summary>
    static readonly byte[] Png = MakePng();

    /// <summary>
    /// xUnit makes a new instance for each test, so Studio.Reset runs before every test.
    /// </summary>
    public ClientTests() => Studio.Reset();

    static byte[] MakePng()
    {
        using (var image = new sd.Bitmap(4, 4))
        using (var ms = new MemoryStream())
        {
            image.Save(ms, sd.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
    }

    [Fact]
    public void BuildPromptTakesCustomPromptThenCustomStyleThenEditedPromptThenFacadeThenMassing()
    {
        StudioSettings.AddCustomFormStudio("Blob", " soft blob ");
        // A non-blank typed prompt wins even over a custom studio, and it comes back trimmed.
        Assert.Equal("typed", FluxClient.BuildPrompt("Blob", "  typed "));
        // Without a typed prompt, the custom studio's own text is used, trimmed.
        Assert.Equal("soft blob", FluxClient.BuildPrompt("Blob"));
        Assert.Contains("into the style of Zaha Hadid Architects", FluxClient.BuildPrompt("ZHA"));
        // A studio name that is not known falls back to the generic massing sentence.
        Assert.Contains("into the style of a bold sculptural contemporary architectural massing.", FluxClient.BuildPrompt("Unknown"));
        Assert.Equal(StudioSettings.StudioPromptDefault("BIG Facade"), FluxClient.BuildPrompt("BIG Facade"));
        // A saved prompt for a studio replaces its built-in text.
        StudioSettings.SaveStudioPrompt("ZHA", "zha edited");
        Assert.Equal("zha edited", FluxClient.BuildPrompt("ZHA"));
    }

    [Fact]
    public async Task AFluxBatchKeepsTheImagesThatCameAndFailsOnlyWhenNoneDid()
    {
        // The lambda reads url at call time, because server.Url is known only after the server is
        // built.
        string url = null;
        using (var server = new ScriptedServer((path, body) =>
        {
            if (path == "/submit")
            {
                int seed = JsonDocument.Parse(body).RootElement.GetProperty("seed").GetInt32();
                // The four renders are told apart by seed. Seed 42 fails at submit, 1042 polls to
                // Failed, 2042 polls to a 502, and 3042 polls to Ready, so exactly one image
                // should survive.
                return seed == 42 ? (500, "busy") : (200, "{\"id\":\"j\",\"polling_url\":\"" + url + "/poll/" + seed + "\"}");
            }
            if (path == "/poll/1042") return (200, "{\"status\":\"Failed\"}");
            if (path == "/poll/2042") return (502, "bad gateway");
            if (path == "/poll/3042") return (200, "{\"status\":\"Ready\",\"result\":{\"sample\":\"" + url + "/image\"}}");
            return (200, Png);
        }))
        {
            url = server.Url;
            Environment.SetEnvironmentVariable("BFL_API_URL", url + "/submit");
            var ready = new List<int>();
            var images = await new FluxClient().RenderBatchAsync(new byte[] { 1 }, 2000, 400, "BIG", new Progress<string>(),
                CancellationToken.None, 4, (image, n) => ready.Add(n));
            Assert.Equal(Png, Assert.Single(images));
            Assert.Equal(new[] { 1 }, ready);
            var sizes = server.Bodies.Select(b => JsonDocument.Parse(b).RootElement)
                              .Select(r => (r.GetProperty("width").GetInt32(), r.GetProperty("height").GetInt32()));
            // A 2000 x 400 request goes out as 1536 x 512 in every submit.
            Assert.Equal((1536, 512), sizes.Distinct().Single());
        }

        // Every request gets 401, which tests the case where no image arrives at all.
        using (var server = new ScriptedServer((path, body) => (401, "no key")))
        {
            Environment.SetEnvironmentVariable("BFL_API_URL", server.Url + "/submit");
            var error = await Assert.ThrowsAsync<Exception>(() => new FluxClient().RenderBatchAsync(new byte[] { 1 }, 800, 600, "BIG",
                new Progress<string>(), CancellationToken.None));
            Assert.Equal("All 4 form-finding renders failed.", error.Message);
            // With no count given, four renders are made, and the server records four bodies, one
            // submit each.
            Assert.Equal(4, server.Bodies.Count);
        }
    }

    /// <summary>
    /// A deployment whose answers depend on the case, which is the one byte each render sends as
    /// its capture: status and result paths carry it.
    /// </summary>
    static ScriptedServer Deployment(Func<int, (int, object)> submit, Func<int, string> status, Func<int, string> result)
    {
        string url = null;
        var server = new ScriptedServer((path, body) =>
        {
            if (path == "/deployments/dep-1/inference")
            {
                string image = Studio.Overrides(new ImageServer.Received { Body = body }).GetProperty("10")
                                     .GetProperty("inputs").GetProperty("image").GetString();
                // The capture is the data URI's base64 after the comma, and its first byte is the
                // case id.
                int id = Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1))[0];
                var answer = submit(id);
                // A non-200 answer is passed back as scripted. A 200 is replaced by a request id
                // plus status and result URLs that carry the case id.
                return answer.Item1 != 200 ? answer : (200, "{\"request_id\":\"" + id + "\",\"status_url\":\"" + url + "/status/" + id
                                                           + "\",\"result_url\":\"" + url + "/result/" + id + "\"}");
            }
            if (path.StartsWith("/status/")) return (200, status(int.Parse(path.Substring(8))));
            if (path.StartsWith("/result/")) return (200, result(int.Parse(path.Substring(8))));
            // Any other path, such as the image fetch, gets the PNG.
            return (200, Png);
        });
        url = server.Url;
        Environment.SetEnvironmentVariable("RUNCOMFY_API_BASE", url);
        return server;
    }

    /// <summary>
    /// Each render sends a one-byte capture, which is what Deployment keys its answers on.
    /// </summary>
    static Task<byte[]> Render(byte id, string style, string studio = "BIG", string prompt = null, byte[] reference = null,
                               string renderPrompt = null, string studioPrompt = null, bool force = false) =>
        new StudioClient().RenderAsync(new[] { id }, new Progress<string>(), CancellationToken.None, studio, style,
                                       reference, prompt, renderPrompt, studioPrompt, force);

    /// <summary>
    /// A null url gives an empty images list, for the no-image case.
    /// </summary>
    static string Image(string url) =>
        "{\"outputs\":{\"9\":{\"images\":[" + (url == null ? "" : "{\"url\":\"" + url + "\"}") + "]}}}";

    [Fact]
    public async Task TheRequestCarriesRouteIndicesPromptsAndReferenceByTheRules()
    {
        string url = null;
        using (var server = Deployment(id => (200, null), id => "{\"status\":\"succeeded\"}", id => Image(url + "/image")))
        {
            url = server.Url;
            await Task.WhenAll(
                Render(1, "Night", prompt: "tower"),
                Render(2, "Style Transfer", prompt: "tower", reference: new byte[] { 9 }),
                Render(3, "Style Transfer"),
                Render(4, "Night", studio: "ZHA", studioPrompt: "zha text"),
                Render(5, "Morning", prompt: "typed", renderPrompt: "edited"),
                Render(6, "Night", force: true));
            // The renders run concurrently and arrive in any order, so the bodies are keyed by
            // their capture byte.
            var sent = server.Bodies.Select(b => Studio.Overrides(new ImageServer.Received { Body = b }))
                .ToDictionary(o => (int)Convert.FromBase64String(o.GetProperty("10").GetProperty("inputs").GetProperty("image").GetString().Split(',')[1])[0]);
            (string, string, bool) Shape(int id) => (Studio.Node(sent[id], "11"), Studio.Node(sent[id], "28"), sent[id].TryGetProperty("22", out _));
            Assert.Equal(("8", "tower", false), Shape(1));
            // Style Transfer sends no node 28, and it sends node 22 only when a reference image is
            // given.
            Assert.Equal(("7", null, true), Shape(2));
            Assert.Equal(("7", null, false), Shape(3));
            Assert.Equal(("2", null, false), Shape(4));
            Assert.Equal("3", Studio.Node(sent[4], "43"));
            Assert.Equal("zha text", Studio.Node(sent[4], StudioSettings.StudioNodeId["ZHA"]));
            // An edited render prompt wins over the typed one.
            Assert.Equal(("8", "edited", false), Shape(5));
            Assert.Equal(("8", null, false), Shape(6));
        }
    }

    [Fact]
    public async Task AResultImageOnAnotherHostIsFetchedWithoutTheServicesKeys()
    {
        string fluxUrl = null;
        // The image server gets a different host name, localhost, so the result URLs point off the
        // services' host.
        using (var images = new ScriptedServer((path, body) => (200, Png), "localhost"))
        using (var flux = new ScriptedServer((path, body) => path == "/submit"
                   ? (200, "{\"polling_url\":\"" + fluxUrl + "/poll\"}")
                   : (200, "{\"status\":\"Ready\",\"result\":{\"sample\":\"" + images.Url + "/sample\"}}")))
        using (Deployment(id => (200, null), id => "{\"status\":\"succeeded\"}", id => Image(images.Url + "/output")))
        {
            fluxUrl = flux.Url;
            Environment.SetEnvironmentVariable("BFL_API_URL", fluxUrl + "/submit");
            // Not awaited yet, so the Flux batch and the deployment render run at the same time.
            var variations = new FluxClient().RenderBatchAsync(new byte[] { 1 }, 800, 600, "BIG", new Progress<string>(), CancellationToken.None, 1);
            Assert.Equal(Png, await Render(1, "Morning"));
            Assert.Equal(Png, Assert.Single(await variations));
            Assert.Equal(2, images.Headers.Count);
            // Both image fetches reached the image server, and neither one carried Authorization
            // or x-key.
            Assert.All(images.Headers, headers => Assert.Equal(new string[0], headers.AllKeys.Intersect(new[] { "Authorization", "x-key" })));
        }
    }

    [Fact]
    public async Task AColdStartIsRetriedAndFailedCancelledOrEmptyJobsThrow()
    {
        int submits = 0;
        string url = null;
        using (var server = Deployment(
            id => id == 1 && Interlocked.Increment(ref submits) == 1 ? (504, "cold") : (200, null),
            id => id == 2 ? "{\"status\":\"failed\",\"error\":{\"message\":\"out of memory\"}}"
                : id == 3 ? "{\"status\":\"cancelled\"}" : "{\"status\":\"succeeded\"}",
            id => Image(id == 4 ? null : url + "/image")))
        {
            url = server.Url;
            var cold = Render(1, "Morning");
            var failed = Render(2, "Morning");
            var cancelled = Render(3, "Morning");
            // All four renders are started before any is awaited, so they run concurrently.
            var empty = Render(4, "Morning");
            Assert.Equal(Png, await cold);
            Assert.Equal(2, submits);
            // A failed status throws with the service's error object, serialized, in the message.
            Assert.Equal("RunComfy FAILED: {\"message\":\"out of memory\"}", (await Assert.ThrowsAsync<Exception>(() => failed)).Message);
            // A cancelled job throws OperationCanceledException rather than a plain Exception.
            await Assert.ThrowsAsync<OperationCanceledException>(() => cancelled);
            Assert.StartsWith("No image URL in result.", (await Assert.ThrowsAsync<Exception>(() => empty)).Message);
        }
    }
}
