using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelroRo
{
    /// <summary>
    /// API keys, edited prompts and custom styles, kept in one JSON file in the user's
    /// application-data folder. Every read goes to the file and every change writes it at once, so
    /// what one process saves the next one reads back.
    /// </summary>
    public static class StudioSettings
    {
        // Credentials are keyed by the environment variable that can also supply them.
        const string FluxKeyName      = "BFL_API_KEY";
        const string FluxUrlName      = "BFL_API_URL";
        const string RunComfyKeyName  = "RUNCOMFY_API_KEY";
        const string ComfyOrgKeyName  = "COMFY_ORG_API_KEY";
        const string DeploymentIdName = "RUNCOMFY_DEPLOYMENT_ID";
        const string RunComfyBaseName = "RUNCOMFY_API_BASE";

        // Sections of the settings file.
        const string Credentials        = "credentials";
        const string RenderPrompts      = "renderPrompts";
        const string StudioPrompts      = "studioPrompts";
        const string CustomRender       = "customRenderStyles";
        const string CustomForm         = "customFormStudios";

        /// <summary>
        /// Built-in render styles: the preset moods in table order, then the image-driven Style
        /// Transfer.
        /// </summary>
        public static readonly string[] RenderStyles =
            DefaultPrompts.RenderStylePrompts.Keys.Concat(new[] { "Style Transfer" }).ToArray();

        public static readonly string[] Studios = DefaultPrompts.StudioPrompts.Keys.ToArray();

        /// <summary>The rows of the API Keys tab: credential name and label.</summary>
        public static readonly (string, string)[] KeyLabels =
        {
            (FluxKeyName,      "Flux (BFL) API key"),
            (RunComfyKeyName,  "RunComfy API key"),
            (ComfyOrgKeyName,  "Comfy.org API key"),
            (DeploymentIdName, "RunComfy deployment id"),
        };

        /// <summary>Workflow node that takes a studio's edited prompt in Render.</summary>
        public static readonly Dictionary<string, string> StudioNodeId = new Dictionary<string, string>
        {
            ["BIG"]        = "44",
            ["Snohetta"]   = "45",
            ["ZHA"]        = "46",
            ["MVRDV"]      = "47",
            ["OMA"]        = "48",
            ["3XN GXN"]    = "49",
            ["BIG Facade"] = "50",
        };

        public static string FluxKey      => EffectiveCredential(FluxKeyName);
        public static string FluxUrl      => EffectiveCredential(FluxUrlName);
        public static string RunComfyKey  => EffectiveCredential(RunComfyKeyName);
        public static string ComfyOrgKey  => EffectiveCredential(ComfyOrgKeyName);
        public static string DeploymentId => EffectiveCredential(DeploymentIdName);
        public static string RunComfyBase => EffectiveCredential(RunComfyBaseName);

        // ── Credentials ─────────────────────────────────────────────
        /// <summary>The saved value, else the environment variable of that name, else the default.</summary>
        public static string EffectiveCredential(string name)
        {
            string saved = Get(Credentials, name);
            if (!string.IsNullOrEmpty(saved)) return saved;
            string env = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(env) ? DefaultFor(name) : env;
        }

        /// <summary>No key ships with the plug-in; only the two services' endpoints have defaults.</summary>
        public static string DefaultFor(string name)
        {
            switch (name)
            {
                case FluxUrlName:      return "https://api.bfl.ai/v1/flux-kontext-pro";
                case RunComfyBaseName: return "https://api.runcomfy.net/prod/v1";
                default:               return "";
            }
        }

        public static void SaveCredential(string name, string value) => Set(Credentials, name, value);

        // ── Render and studio prompts ───────────────────────────────
        public static string RenderPromptDefault(string style) =>
            DefaultPrompts.RenderStylePrompts.TryGetValue(style, out var text) ? text : "";
        public static string GetRenderPrompt(string style) => Get(RenderPrompts, style) ?? RenderPromptDefault(style);
        public static void SaveRenderPrompt(string style, string text) => Set(RenderPrompts, style, text);
        public static void ResetRenderPrompt(string style) => Set(RenderPrompts, style, null);
        public static bool IsRenderPromptEdited(string style) => IsEdited(Get(RenderPrompts, style), RenderPromptDefault(style));

        public static string StudioPromptDefault(string studio) =>
            DefaultPrompts.StudioPrompts.TryGetValue(studio, out var text) ? text : "";
        public static string GetStudioPrompt(string studio) => Get(StudioPrompts, studio) ?? StudioPromptDefault(studio);
        public static void SaveStudioPrompt(string studio, string text) => Set(StudioPrompts, studio, text);
        public static void ResetStudioPrompt(string studio) => Set(StudioPrompts, studio, null);
        public static bool IsStudioPromptEdited(string studio) => IsEdited(Get(StudioPrompts, studio), StudioPromptDefault(studio));

        static bool IsEdited(string saved, string fallback) => saved != null && saved != fallback;

        // ── Custom styles ───────────────────────────────────────────
        /// <summary>Built-in styles first, then the custom ones in the order they were added.</summary>
        public static List<string> AllRenderStyles() => RenderStyles.Concat(CustomRenderStyles().Keys).ToList();
        public static List<string> AllFormStudios() => Studios.Concat(CustomFormStudios().Keys).ToList();

        public static Dictionary<string, string> CustomRenderStyles() => Section(CustomRender);
        public static Dictionary<string, string> CustomFormStudios() => Section(CustomForm);

        /// <summary>A name already there keeps its place and takes the new prompt.</summary>
        public static void AddCustomRenderStyle(string name, string prompt) => Set(CustomRender, name, prompt);
        public static void AddCustomFormStudio(string name, string prompt) => Set(CustomForm, name, prompt);
        public static void DeleteCustomRenderStyle(string name) => Set(CustomRender, name, null);
        public static void DeleteCustomFormStudio(string name) => Set(CustomForm, name, null);
        public static bool IsCustomRenderStyle(string name) => CustomRenderStyles().ContainsKey(name);
        public static bool IsCustomFormStudio(string name) => CustomFormStudios().ContainsKey(name);

        // ── The settings file ───────────────────────────────────────
        public static string PathForDisplay() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroRo", "settings.json");

        static Dictionary<string, Dictionary<string, string>> Load()
        {
            string path = PathForDisplay();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                : new Dictionary<string, Dictionary<string, string>>();
        }

        static Dictionary<string, string> Section(string section) =>
            Load().TryGetValue(section, out var entries) ? entries : new Dictionary<string, string>();

        static string Get(string section, string key) => Section(section).TryGetValue(key, out var value) ? value : null;

        /// <summary>Stores a value, or removes it when null, and writes the file at once.</summary>
        static void Set(string section, string key, string value)
        {
            var all = Load();
            if (!all.TryGetValue(section, out var entries)) all[section] = entries = new Dictionary<string, string>();
            if (value == null) entries.Remove(key);
            else entries[key] = value;
            string path = PathForDisplay();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
