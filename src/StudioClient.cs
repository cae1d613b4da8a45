/*
 * Sends a Rhino viewport capture to a RunComfy deployment and returns the rendered image as bytes.
 * RenderAsync runs three steps in a fixed order: SubmitAsync posts a JSON body of workflow node
 * overrides and gets back a request id plus optional status and result URLs, PollAsync checks the
 * job status until it completes, fails or runs out of polls, and DownloadAsync reads the result
 * JSON for an output image URL and fetches it. A single HttpClient, built with a Bearer header and
 * a JSON Accept header, serves every request until Dispose. Progress text goes to the caller's
 * IProgress, and log lines go to the Rhino command line.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace SelroRo
{
    public class StudioClient : IDisposable
    {
        // API key, deployment ID, and base URL come from StudioSettings.
        private static string ApiKey          => StudioSettings.RunComfyKey;
        /// <summary>
        /// These are expression-bodied, so each read returns the current setting; ApiKey is the
        /// exception in effect, because the constructor copies it into the Bearer header once.
        /// </summary>
        private static string ComfyOrgApiKey  => StudioSettings.ComfyOrgKey;
        private static string DeploymentId    => StudioSettings.DeploymentId;
        private static string BaseUrl         => StudioSettings.RunComfyBase;

        // Polling configuration
        private const int PollMs  = 5000;
        private const int MaxPolls = 120; // 120 × 5s = 10 minutes

        // Index map — two independent dropdowns
        // Render Style  (node 11): Photo/DayLight=1 Night=2 Abstract=3 Interior=4 Urban=5 Diagram=6 StyleTransfer=7 CustomPrompt=8
        // Studio   (node 43): None=1 Snohetta=2 ZHA=3 MVRDV=4 OMA=5 3XN=6

        public static int GetRenderStyleIndex(string renderStyle) => renderStyle switch
        {
            "Night"           => 2,
            "Abstract"        => 3,
            "Interior"        => 4,
            "Urban Context"   => 5,
            "Diagram"         => 6,
            "Style Transfer"  => 7,
            _                 => 1
        };

        /// <summary>
        /// Any name not listed, including "None" and null, falls to index 1; GetRenderStyleIndex
        /// does the same, and it never returns 8, which only SubmitAsync sets.
        /// </summary>
        public static int GetStudioIndex(string studio) => studio switch
        {
            "Snohetta" => 2,
            "ZHA"      => 3,
            "MVRDV"    => 4,
            "OMA"      => 5,
            "3XN GXN"  => 6,
            _          => 1
        };

        /// <summary>
        /// Carries the Bearer key in its default headers, so every request sent through it is
        /// authenticated.
        /// </summary>
        private readonly HttpClient _http;

        public StudioClient()
        {
            // The timeout applies to each request on its own, not to the whole render; overall
            // polling time is bounded separately by MaxPolls.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(12) };
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", ApiKey);
            _http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Once disposed, any later RenderAsync call fails, because all three steps use _http.
        /// </summary>
        public void Dispose() => _http.Dispose();

        // ── Public API ──────────────────────────────────────────────
        public async Task<byte[]> RenderAsync(
            byte[] capturePng,
            IProgress<string> progress,
            CancellationToken ct,
            string studioStyle,
            string renderStyle,
            byte[]  refImageJpeg      = null,
            string? customPrompt      = null,
            string? renderPromptText  = null,
            string? studioPromptText  = null,
            bool    forceCustomRoute  = false)
        {
            // The capture travels inline in the JSON body as a data URI rather than as a separate
            // upload.
            var dataUri = "data:image/jpeg;base64," + Convert.ToBase64String(capturePng);
            Log($"Capture: {capturePng.Length} bytes | Studio: {studioStyle} | Render: {renderStyle}");

            // Each step needs the previous one's output: the poll uses the submit's ids and URLs,
            // and the download uses the URL the poll settles on.
            var (requestId, statusUrl, resultUrl) = await SubmitAsync(dataUri, studioStyle, renderStyle, refImageJpeg, customPrompt, renderPromptText, studioPromptText, forceCustomRoute, progress, ct);
            var resultAbsUrl                     = await PollAsync(requestId, statusUrl, resultUrl, progress, ct);
            var imageBytes                       = await DownloadAsync(resultAbsUrl, progress, ct);
            return imageBytes;
        }

        // ── Submit job ───────────────────────────────────────────────
        private async Task<(string requestId, string statusUrl, string resultUrl)> SubmitAsync(
            string captureDataUri,
            string studioStyle,
            string renderStyle,
            byte[]? refImageJpeg,
            string? customPrompt,
            string? renderPromptText,
            string? studioPromptText,
            bool    forceCustomRoute,
            IProgress<string> progress,
            CancellationToken ct)
        {
            progress.Report("Submitting to RunComfy...");

            // This is an exact, case-sensitive match, so any other spelling is treated as a normal
            // render style.
            var isStyleTransfer = renderStyle == "Style Transfer";

            // Precedence for the positive prompt (node 28): renderPromptText wins, then
            // customPrompt. The custom route is taken when a prompt is present or forced.
            var hasExplicitRenderPrompt = !string.IsNullOrWhiteSpace(renderPromptText);
            // Both checks use IsNullOrWhiteSpace, so a prompt of only spaces counts as absent and
            // never reaches node 28.
            var hasExplicitCustomPrompt = !string.IsNullOrWhiteSpace(customPrompt);
            var resolvedPrompt      = hasExplicitRenderPrompt
                ? renderPromptText
                : (hasExplicitCustomPrompt ? customPrompt : null);
            // Any non-blank prompt, or forceCustomRoute, takes the custom route.
            var useCustomRoute      = !string.IsNullOrEmpty(resolvedPrompt) || forceCustomRoute;
            // Example: renderStyle "Night" with customPrompt "brick facade" gives useCustomRoute
            // true and index 8. Style Transfer keeps index 7 even when a prompt is given or
            // forceCustomRoute is true.
            var effectiveRenderIdx  = useCustomRoute && !isStyleTransfer ? 8 : GetRenderStyleIndex(renderStyle);
            // An unmatched studio name gives 1, the "None" slot.
            var styleIndex          = GetStudioIndex(studioStyle);

            Log($"Render idx: {effectiveRenderIdx} | Studio idx: {styleIndex} | customRoute={useCustomRoute}");

            // The keys are node ids as strings; when serialized, the dictionary becomes a JSON
            // object with those ids as property names.
            var overrides = new Dictionary<string, object>();

            // Node 10 — captured viewport image
            overrides["10"] = new { inputs = new { image = captureDataUri } };

            // Node 11 — render style index
            overrides["11"] = new { inputs = new { value = effectiveRenderIdx } };

            // Node 43 — studio index
            overrides["43"] = new { inputs = new { value = styleIndex } };

            // Positive prompt (node 28) — gated on customRoute
            if (useCustomRoute && !string.IsNullOrEmpty(resolvedPrompt) && !isStyleTransfer)
                overrides["28"] = new { inputs = new { value = resolvedPrompt } };

            // Studio Prompt — per-studio prompt slot
            if (!string.IsNullOrWhiteSpace(studioPromptText) &&
                StudioSettings.StudioNodeId.TryGetValue(studioStyle, out var studioNodeId))
            {
                // This is skipped when the prompt is blank or StudioSettings.StudioNodeId has no
                // entry for this studio name.
                overrides[studioNodeId] = new { inputs = new { value = studioPromptText } };
            }

            // Optional reference image (node 22) — for Style Transfer only
            if (isStyleTransfer && refImageJpeg is { Length: > 0 })
            {
                // Only sent for Style Transfer with a non-empty image; a reference image given for
                // any other style is ignored.
                var refUri = "data:image/jpeg;base64," + Convert.ToBase64String(refImageJpeg);
                overrides["22"] = new { inputs = new { image = refUri } };
            }

            // Wrap with extra_data — api_key_comfy_org is the key for Comfy-backed partner nodes.
            var payload = new {
                overrides,
                extra_data = new { api_key_comfy_org = ComfyOrgApiKey }
            };

            // The anonymous object serializes with its property names as written, giving top-level
            // "overrides" and "extra_data" keys.
            var json    = JsonSerializer.Serialize(payload);
            var url     = $"{BaseUrl}/deployments/{DeploymentId}/inference";

            HttpResponseMessage? resp = null;
            // The loop makes up to three posts and retries only a 504 Gateway Timeout, waiting 8
            // seconds before the second and third attempts. Any other status, success or error,
            // ends the loop at once.
            int attempt = 1;
            while (attempt <= 3)
            {
                ct.ThrowIfCancellationRequested();
                if (attempt > 1)
                {
                    progress.Report($"Cold start, retrying ({attempt}/3)...");
                    await Task.Delay(8000, ct);
                }

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                resp = await _http.PostAsync(url, content, ct);
                if (resp.StatusCode != System.Net.HttpStatusCode.GatewayTimeout) break;
                attempt++;
            }

            // resp is never null here, because the loop always posts at least once. After three
            // 504 responses it holds the last one, which fails the check below.
            var respJson = await resp!.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Submit failed [{resp.StatusCode}]: {respJson}");

            using var doc   = JsonDocument.Parse(respJson);
            var        root = doc.RootElement;
            // Each field that is missing becomes null. PollAsync then builds status and result
            // URLs from the request id when the ones given are empty.
            var reqId       = root.TryGetProperty("request_id", out var r)   ? r.GetString()       : null;
            var statusUrl   = root.TryGetProperty("status_url", out var s)   ? s.GetString()       : null;
            var resultUrl   = root.TryGetProperty("result_url", out var ru)  ? ru.GetString()      : null;

            Log($"Submitted. request_id={reqId}");
            return (reqId!, statusUrl!, resultUrl!);
        }

        // ── Poll status ──────────────────────────────────────────────
        private async Task<string> PollAsync(
            string requestId,
            string statusUrl,
            string resultUrl,
            IProgress<string> progress,
            CancellationToken ct)
        {
            // The server's own URLs take priority, and the deployment-based paths are used only
            // when none were returned.
            var pollUrl      = !string.IsNullOrEmpty(statusUrl) ? statusUrl
                               : $"{BaseUrl}/deployments/{DeploymentId}/requests/{requestId}/status";
            var getResultUrl = !string.IsNullOrEmpty(resultUrl) ? resultUrl
                               : $"{BaseUrl}/deployments/{DeploymentId}/requests/{requestId}/result";

            // Counts consecutive network failures only; any poll whose body is read resets it to
            // zero.
            int netErrors = 0;
            // The delay comes before each request, so check i happens about i × 5 s after submit.
            // For example, i = 3 reports "(15s)". Failed network attempts still use up one of the
            // 120 iterations.
            for (int i = 1; i <= MaxPolls; i++)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(PollMs, ct);

                HttpResponseMessage resp;
                string body;
                try
                {
                    // Each poll's response is disposed once its body is read; its status stays
                    // readable below.
                    using (resp = await _http.GetAsync(pollUrl, ct))
                        body = await resp.Content.ReadAsStringAsync();
                    netErrors = 0;
                }
                catch (Exception ex) when (ex is HttpRequestException ||
                                           ex is System.Net.Sockets.SocketException ||
                                           (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    // On the fifth consecutive failure the render stops, with the last exception
                    // attached as the inner exception.
                    if (++netErrors >= 5) throw new Exception("Lost connection after 5 retries.", ex);
                    progress.Report($"network hiccup, retrying ({netErrors}/5)...");
                    continue;
                }

                // An HTTP error status from the poll is not retried; it ends the render
                // immediately.
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"Poll failed [{resp.StatusCode}]: {body}");

                using var doc  = JsonDocument.Parse(body);
                var        root = doc.RootElement;
                // A missing or null status reads as "unknown". Like queued or running states, it
                // matches no case below, so polling simply continues.
                var status      = root.TryGetProperty("status", out var s) ? s.GetString() ?? "unknown" : "unknown";
                progress.Report($"RunComfy: {status.ToUpper()}  ({i * PollMs / 1000}s)...");

                switch (status.ToLowerInvariant())
                {
                    case "completed":
                    case "succeeded":
                        // A result_url in the completed status overrides the one taken from the
                        // submit response or built from the request id.
                        if (root.TryGetProperty("result_url", out var rUrl) && rUrl.ValueKind == JsonValueKind.String)
                            getResultUrl = rUrl.GetString();
                        return getResultUrl;

                    case "failed":
                    case "error":
                        var errDetail = body;
                        // The "error" property is reported as raw JSON when present; otherwise the
                        // whole status body is shown.
                        if (root.TryGetProperty("error", out var err))
                            errDetail = err.GetRawText();
                        throw new Exception($"RunComfy FAILED: {errDetail}");

                    case "cancelled":
                        // Surfaces as a cancellation, the same exception type as a local cancel,
                        // so callers that catch OperationCanceledException treat both alike.
                        throw new OperationCanceledException("Cancelled on server.");
                }
            }

            // With the constants above this reports 120 × 5000 / 60000 = 10 minutes.
            throw new TimeoutException($"Timed out after {MaxPolls * PollMs / 60000} minutes.");
        }

        // ── Download result image ────────────────────────────────────
        private async Task<byte[]> DownloadAsync(string resultUrl, IProgress<string> progress, CancellationToken ct)
        {
            progress.Report("Fetching result...");

            var resp = await _http.GetAsync(resultUrl, ct);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Result fetch failed [{resp.StatusCode}]: {body}");

            using var doc  = JsonDocument.Parse(body);
            var        root = doc.RootElement;
            string? imgUrl = null;

            // Output nodes are scanned in document order, and the first one whose images array has
            // a first entry with a string url wins. A node whose first image lacks a url is
            // skipped, even if later images in it have one.
            if (root.TryGetProperty("outputs", out var outputs))
            {
                foreach (var node in outputs.EnumerateObject())
                {
                    var nodeOut = node.Value;
                    if (nodeOut.TryGetProperty("images", out var imgs) && imgs.GetArrayLength() > 0)
                    {
                        var first = imgs[0];
                        if (first.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                        {
                            imgUrl = u.GetString();
                            break;
                        }
                    }
                }
            }

            // Only the first 400 characters of the body go into the message, or fewer if the body
            // is shorter.
            if (imgUrl == null)
                throw new Exception($"No image URL in result. Body: {body[..Math.Min(400, body.Length)]}");

            progress.Report("Downloading image...");
            Log($"Downloading: {imgUrl}");
            // The image URL comes from the result body, so the Bearer key goes with it only to the
            // API's own scheme, host and port; an image on any other host is fetched without it.
            // Cancelling the render also stops this download.
            bool apiHost = Uri.Compare(new Uri(imgUrl), new Uri(BaseUrl), UriComponents.SchemeAndServer,
                                       UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            // A separate client is created only for a foreign host and is disposed with this
            // method. When it is null, using does nothing and the shared client is used.
            using var plain     = apiHost ? null : new HttpClient { Timeout = _http.Timeout };
            using var imageResp = await (plain ?? _http).GetAsync(imgUrl, ct);
            // EnsureSuccessStatusCode throws HttpRequestException on a non-2xx response instead of
            // returning an error page as image bytes.
            var imageBytes = await imageResp.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
            Log($"Downloaded {imageBytes.Length} bytes.");
            return imageBytes;
        }

        /// <summary>
        /// The prefix marks these lines among other output on the Rhino command line.
        /// </summary>
        private static void Log(string msg) => RhinoApp.WriteLine($"[SelroRo] {msg}");
    }
}
