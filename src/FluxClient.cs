using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelroRo
{
    public class FluxClient : IDisposable
    {
        // BFL/Flux key for image generation (form finding), taken from the settings.
        // Kept private; never logged.
        private static string ApiKey =>
            StudioSettings.FluxKey;

        /// <summary>
        /// Delay before every poll, including the first, so a result is never fetched sooner than 2
        /// s after submit.
        /// </summary>
        private const int PollMs  = 2000;
        /// <summary>
        /// The poll budget counts loop passes, not wall time. Each pass adds the request time on
        /// top of PollMs, so a real run can last longer than 240 s.
        /// </summary>
        private const int MaxPolls = 120; // 2s x 120 = 240s = 4 minutes

        // Submit endpoint, taken from the settings.
        private static string SubmitUrl =>
            StudioSettings.FluxUrl;

        /// <summary>
        /// One client per FluxClient, shared by all concurrent jobs of a batch, so the key header
        /// and timeout apply to every submit, poll and download from the API's own host.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// ApiKey and SubmitUrl are read from the settings each time they are used. The key is
        /// copied into the headers only here, so a key changed later takes effect only for a new
        /// FluxClient.
        /// </summary>
        public FluxClient()
        {
            // This per-request timeout sits above the poll budget so that no single slow request
            // is cut off first; the overall limit comes from MaxPolls.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };
            _http.DefaultRequestHeaders.Add("x-key", ApiKey);
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// The HttpClient is owned here, so disposing the client cancels any poll or download still
        /// running on it; a download from another host stops with the batch's token.
        /// </summary>
        public void Dispose() => _http.Dispose();

        // ── Build prompt for one of the six BIG form-finding concepts ────────
        public static string BuildPrompt(string studio, string customPrompt = null)
        {
            // An explicit custom prompt always wins.
            if (!string.IsNullOrWhiteSpace(customPrompt))
                return customPrompt.Trim();

            // Check if this studio is configured as a Custom Form-style studio.
            if (StudioSettings.CustomFormStudios().TryGetValue(studio, out string customFormPrompt)
                && !string.IsNullOrWhiteSpace(customFormPrompt))
                return customFormPrompt.Trim();

            // Check if a studio has a user-edited prompt from Settings.
            if (StudioSettings.IsStudioPromptEdited(studio))
                return StudioSettings.GetStudioPrompt(studio);

            // BIG Facade has its own facade-form prompt, checked before the
            // generic massing fallback below.
            if (DefaultPrompts.StudioPrompts.TryGetValue(studio, out var bigFacadePrompt) &&
                !String.IsNullOrWhiteSpace(bigFacadePrompt) &&
                studio == "BIG Facade")
            {
                return bigFacadePrompt;
            }

            // Generic massing prompt, reached only when there is no custom prompt, no custom-form
            // entry, no edited prompt, and the studio is not the facade key.
            string formMassing;
            // The labels must match the studio keys exactly. Any other name falls to the default
            // text, so a renamed key still gets a usable prompt.
            switch (studio)
            {
                case "BIG":
                    formMassing = "BIG Bjarke Ingels Group — bold pragmatic-utopian massing, twisting stepped volumes, playful geometric clarity";
                    break;
                case "Snohetta":
                    formMassing = "Snohetta — landscape-integrated sculptural massing, flowing continuous volumes sloping toward the ground, nordic geometric restraint";
                    break;
                case "ZHA":
                    formMassing = "Zaha Hadid Architects — fluid parametric curved massing, dynamic sweeping cantilevered volumes, seamless continuous geometry";
                    break;
                case "MVRDV":
                    formMassing = "MVRDV — bold stacked and cantilevered volumes, pixelated modular massing, playful data-driven geometric composition";
                    break;
                case "OMA":
                    formMassing = "OMA Rem Koolhaas — radical programmatic massing, bold structural cantilevers, stacked geometric volumes";
                    break;
                case "3XN GXN":
                    formMassing = "3XN GXN — elegant sculptural curved massing, twisting organic geometry, refined flowing volumetric form";
                    break;
                default:
                    formMassing = "a bold sculptural contemporary architectural massing";
                    break;
            }

            // The style text is inserted mid-sentence, so every formMassing value is phrased as a
            // noun phrase.
            return "change only the geometry form and facade massing of the following 3d model into the style of "
                 + formMassing
                 + ". Keep the exact same rendering style, materials, colors, lighting, shadows, background, camera angle and overall presentation of the base image completely unchanged — modify ONLY the geometry and facade form, nothing else. The output must match the base 3d model view and its visual style exactly, only the building's shape is different.";
        }

        // ── Run one batch of 4 BIG form-finding renders concurrently ─────────
        public async Task<List<byte[]>> RenderBatchAsync(
            byte[] captureJpeg,
            int width,
            int height,
            string studio,
            IProgress<string> progress,
            CancellationToken ct,
            int count = 4,
            Action<byte[], int> onImageReady = null,
            string customPrompt = null)
        {
            // The prompt and the Base64 image are built once and shared by all jobs, so every job
            // sends an identical request body apart from its seed.
            string prompt = BuildPrompt(studio, customPrompt);
            string imgB64 = Convert.ToBase64String(captureJpeg);

            Log($"Form Finding batch of {count} | Studio: {studio} | {width}×{height}");

            // Fire the 4 BIG concepts of the same batch: same input, same prompt,
            // same width/height, DIFFERENT seeds so Flux explores distinct variants.
            var tasks = new List<Task<byte[]>>();
            // A count of zero or less starts no jobs, so the loop below never runs and the method
            // throws the all-failed exception.
            for (int i = 0; i < count; i++)
            {
                // Seeds are fixed, not random: i=0→42, 1→1042, 2→2042, 3→3042. The same capture
                // and prompt therefore give repeatable variants.
                int seed = 42 + (i * 1000); // distinct seed per image
                // fi is one-based and used only in progress text, e.g. "image 2/4".
                int fi = i + 1;
                tasks.Add(RenderOneAsync(prompt, imgB64, width, height, seed, fi, count, progress, ct));
            }

            // Collect by await order, NOT task-array order: we fire the 4 jobs at
            // the same time and each resolves on its own schedule, so a fast one
            // that finishes 3rd gets added 3rd rather than waiting behind a slower
            // job that finished 4th. WhenAny drives the list in actual completion
            // order, so onImageReady fires (and the viewport updates) exactly once
            // per finished image, as each one lands.
            var results = new List<byte[]>();
            // ready counts only successful images, so the index passed to onImageReady runs
            // 1..results.Count with no gaps, even when a job fails.
            int ready = 0;
            var pending = new List<Task<byte[]>>(tasks);
            while (pending.Count > 0)
            {
                // WhenAny returns a task that has already completed. The await below only unwraps
                // its result or rethrows its exception.
                Task<byte[]> done = await Task.WhenAny(pending);
                // The finished task is removed so WhenAny is never handed the same completed task
                // again, which would otherwise spin forever.
                pending.Remove(done);
                try
                {
                    // Awaiting rethrows the job's own exception. A cancellation of the caller's
                    // token is not caught below, so the batch ends as cancelled.
                    byte[] png = await done;
                    results.Add(png);
                    // onImageReady runs on whatever context resumed this await. A caller that
                    // touches the UI must marshal the call itself.
                    onImageReady?.Invoke(png, ++ready);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    // One failed job doesn't sink the rest of the batch — keep waiting on
                    // whatever's still in flight and return whatever does complete.
                    Log($"One image failed: {ex.Message}");
                }
            }

            // Thrown only when every job failed. A partial batch returns fewer than count images,
            // in completion order.
            if (results.Count == 0) throw new Exception("All 4 form-finding renders failed.");
            return results;
        }

        // ── Submit one prompt, poll until Ready, download PNG ────────────────
        private async Task<byte[]> RenderOneAsync(
            string prompt, string imgB64, int width, int height,
            int seed, int idx, int total,
            IProgress<string> progress, CancellationToken ct)
        {
            // progress is used without a null check, so callers must always pass one.
            progress.Report($"submitting image {idx}/{total}...");

            // The service receives the clamped size, not the capture's size. For example, 1000×700
            // gives 992×672; 2000×400 gives 1536×512.
            int w = ClampMul32(width, 512, 1536);
            int h = ClampMul32(height, 512, 1536);

            var body = new Dictionary<string, object>
            {
                ["prompt"]           = prompt,
                ["input_image"]      = imgB64,
                ["width"]            = w,
                ["height"]           = h,
                ["seed"]             = seed,
                ["output_format"]    = "png",
                ["prompt_upsampling"]= true,
                ["safety_tolerance"] = 2
            };

            var content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            // Cancellation applies to the submit and the body read. A non-success status throws
            // with the body text so the log shows the service's reason.
            var resp = await _http.PostAsync(SubmitUrl, content, ct);
            string rt = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Submit failed [{resp.StatusCode}]: {rt}");

            using var jd = JsonDocument.Parse(rt);
            var root = jd.RootElement;
            // Only polling_url is required. The id is read but never used.
            string pollUrl = root.TryGetProperty("polling_url", out var pu) ? pu.GetString() : null;
            _ = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;

            if (string.IsNullOrEmpty(pollUrl))
                throw new Exception($"No polling_url in submit response: {rt}");

            // BFL's polling endpoint is sometimes slow to answer and occasionally drops the
            // connection outright. Tolerate a few consecutive dropped polls for this one
            // image instead of letting a single bad poll throw and stop the whole batch.
            int netErrors = 0;
            // At most MaxPolls passes. A poll that fails with a network error still uses up one
            // pass.
            for (int i = 1; i <= MaxPolls; i++)
            {
                // Checked before the delay so a cancelled batch stops without waiting another
                // PollMs.
                ct.ThrowIfCancellationRequested();
                await Task.Delay(PollMs, ct);

                HttpResponseMessage pr;
                string pt;
                try
                {
                    // Each poll's response is disposed once its body is read; its status stays
                    // readable below.
                    using (pr = await _http.GetAsync(pollUrl, ct))
                        pt = await pr.Content.ReadAsStringAsync();
                    // The error counter resets on any answered poll, so only five network failures
                    // in a row end the job.
                    netErrors = 0;
                }
                catch (Exception ex) when (ex is HttpRequestException ||
                                           ex is System.Net.Sockets.SocketException)
                {
                    // Only network-level errors are retried. An HTTP error status below does not
                    // go through this path and fails the job at once.
                    if (++netErrors >= 5)
                        throw new Exception("Lost connection during poll.", ex);
                    continue;
                }

                if (!pr.IsSuccessStatusCode)
                    throw new Exception($"Poll failed [{pr.StatusCode}]: {pt}");

                // Both pjd and the using declaration are scoped to one loop pass, so each poll's
                // document is freed before the next one.
                using var pjd = JsonDocument.Parse(pt);
                var proot = pjd.RootElement;
                // A missing or null status becomes an empty string and is handled as still
                // pending.
                string status = proot.TryGetProperty("status", out var sEl) ? sEl.GetString() ?? "" : "";

                switch (status)
                {
                    case "Ready":
                        // Ready with no string result.sample is a hard failure rather than another
                        // poll, since the status will not change.
                        if (proot.TryGetProperty("result", out var res) &&
                            res.TryGetProperty("sample", out var sampEl) &&
                            sampEl.ValueKind == JsonValueKind.String)
                        {
                            string imageUrl = sampEl.GetString();
                            progress.Report($"downloading image {idx}/{total}...");
                            // The sample URL comes from the poll answer, so the key goes with it
                            // only to the submit endpoint's scheme, host and port; a delivery host
                            // gets no key. Cancelling the batch also stops this download.
                            bool apiHost = Uri.Compare(new Uri(imageUrl), new Uri(SubmitUrl), UriComponents.SchemeAndServer,
                                                       UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
                            using var plain     = apiHost ? null : new HttpClient { Timeout = _http.Timeout };
                            using var imageResp = await (plain ?? _http).GetAsync(imageUrl, ct);
                            byte[] png = await imageResp.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                            return png;
                        }
                        throw new Exception($"Ready but no result.sample: {pt}");

                    // These final statuses fail only this job. The batch goes on with the others.
                    case "Error":
                    case "Failed":
                    case "Content Moderated":
                    case "Request Moderated":
                        throw new Exception($"BFL status: {status} — {pt}");

                    default:
                        // The elapsed time shown is i*PollMs in seconds, e.g. pass 15 shows "30s".
                        // It leaves out request time.
                        progress.Report($"image {idx}/{total}: {status.ToLower()} ({i * PollMs / 1000}s)...");
                        break;
                }
            }

            // Reached only after MaxPolls passes with no final status.
            throw new TimeoutException($"Image {idx} timed out.");
        }

        /// <summary>
        /// Zero or negative falls back to 1024. The value is then clamped to [min, max] and rounded
        /// down to a multiple of 32. Since both bounds are multiples of 32, the result stays within
        /// range: 1530→1504, 100→512.
        /// </summary>
        private static int ClampMul32(int v, int min, int max)
        {
            if (v <= 0) v = 1024;
            v = Math.Max(min, Math.Min(max, v));
            return (v / 32) * 32;
        }

        private static void Log(string msg)
            => Rhino.RhinoApp.WriteLine($"[SelroRo/Flux] {msg}");
    }
}
