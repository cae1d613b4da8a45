/*
 * Checks StudioSettings directly, with no window open. It covers how credentials are resolved,
 * that each save reaches the settings file and is read back from it, when a prompt counts as
 * edited, how custom styles are ordered, and which nodes the studio prompts use. xUnit constructs
 * the class anew for every test, so Studio.Reset runs before each one.
 */
using System;
using System.IO;
using System.Linq;
using SelroRo;
using Xunit;

public class StudioSettingsTests
{
    public StudioSettingsTests() => Studio.Reset();

    [Fact]
    public void ACredentialIsTheSavedValueElseTheEnvironmentElseTheDefault()
    {
        // With RUNCOMFY_API_BASE unset, the base URL falls back to the built-in address.
        Environment.SetEnvironmentVariable("RUNCOMFY_API_BASE", null);
        Assert.Equal("https://api.runcomfy.net/prod/v1", StudioSettings.RunComfyBase);
        Assert.Equal("comfy-key", StudioSettings.RunComfyKey);
        // The lookup order is saved value, then environment, then default. A saved value wins,
        // saving "" falls back to the environment's comfy-key, and clearing the environment as
        // well leaves "".
        StudioSettings.SaveCredential("RUNCOMFY_API_KEY", "saved");
        Assert.Equal("saved", StudioSettings.RunComfyKey);
        StudioSettings.SaveCredential("RUNCOMFY_API_KEY", "");
        Assert.Equal("comfy-key", StudioSettings.RunComfyKey);
        Environment.SetEnvironmentVariable("RUNCOMFY_API_KEY", null);
        Assert.Equal("", StudioSettings.RunComfyKey);
    }

    [Fact]
    public void WhatIsSavedIsWrittenToTheFileAtOnceAndReadBackFromIt()
    {
        string path = StudioSettings.PathForDisplay();
        // The settings file is SelroRo\settings.json under the roaming application data folder.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroRo", "settings.json"), path);
        StudioSettings.SaveCredential("BFL_API_KEY", "flux-saved");
        StudioSettings.SaveRenderPrompt("Night", "dark");
        StudioSettings.AddCustomFormStudio("Blob", "soft blob");
        // All three saves are already in the file right after their calls, written as JSON
        // strings.
        string text = File.ReadAllText(path);
        Assert.Contains("\"flux-saved\"", text);
        Assert.Contains("\"dark\"", text);
        Assert.Contains("\"soft blob\"", text);

        // As the next process finds it, after another one changed it.
        File.WriteAllText(path, text.Replace("\"dark\"", "\"darker\""));
        // A change made to the file outside StudioSettings shows up in the next read, so values
        // are read back from the file rather than kept only in memory.
        Assert.Equal("darker", StudioSettings.GetRenderPrompt("Night"));
        Assert.Equal("flux-saved", StudioSettings.FluxKey);
        Assert.Equal("soft blob", StudioSettings.CustomFormStudios()["Blob"]);
    }

    [Fact]
    public void APromptIsEditedWhileItsSavedTextDiffersFromTheDefault()
    {
        string night = StudioSettings.RenderPromptDefault("Night");
        Assert.Equal(night, StudioSettings.GetRenderPrompt("Night"));
        // Saving exactly the default text is not an edit, but the default with a trailing space
        // is.
        StudioSettings.SaveRenderPrompt("Night", night);
        Assert.False(StudioSettings.IsRenderPromptEdited("Night"));
        StudioSettings.SaveRenderPrompt("Night", night + " ");
        Assert.True(StudioSettings.IsRenderPromptEdited("Night"));
        StudioSettings.ResetRenderPrompt("Night");
        Assert.False(StudioSettings.IsRenderPromptEdited("Night"));
        // Style Transfer has an empty default prompt.
        Assert.Equal("", StudioSettings.RenderPromptDefault("Style Transfer"));

        // Studio prompts follow the same rules, and ResetStudioPrompt brings back
        // StudioPromptDefault.
        StudioSettings.SaveStudioPrompt("OMA", "stacked");
        Assert.True(StudioSettings.IsStudioPromptEdited("OMA"));
        Assert.Equal("stacked", StudioSettings.GetStudioPrompt("OMA"));
        StudioSettings.ResetStudioPrompt("OMA");
        Assert.Equal(StudioSettings.StudioPromptDefault("OMA"), StudioSettings.GetStudioPrompt("OMA"));
    }

    [Fact]
    public void CustomStylesFollowTheBuiltInsInTheOrderAdded()
    {
        Assert.Equal(new[] { "Morning", "Night", "Abstract", "Interior", "Urban Context", "Diagram", "Style Transfer" }, StudioSettings.RenderStyles);
        // Adding Sketch a second time keeps its first position but takes the newer prompt, so
        // Sketch stays before Blueprint with the prompt "charcoal".
        StudioSettings.AddCustomRenderStyle("Sketch", "pencil");
        StudioSettings.AddCustomRenderStyle("Blueprint", "blue");
        StudioSettings.AddCustomRenderStyle("Sketch", "charcoal");
        Assert.Equal(StudioSettings.RenderStyles.Concat(new[] { "Sketch", "Blueprint" }), StudioSettings.AllRenderStyles());
        Assert.Equal("charcoal", StudioSettings.CustomRenderStyles()["Sketch"]);
        StudioSettings.DeleteCustomRenderStyle("Sketch");
        Assert.False(StudioSettings.IsCustomRenderStyle("Sketch"));
        Assert.True(StudioSettings.IsCustomRenderStyle("Blueprint"));

        StudioSettings.AddCustomFormStudio("Blob", "soft");
        // Custom form studios follow the built-in Studios, and the two custom lists are separate,
        // so Blueprint is not a form studio.
        Assert.Equal(StudioSettings.Studios.Concat(new[] { "Blob" }), StudioSettings.AllFormStudios());
        Assert.False(StudioSettings.IsCustomFormStudio("Blueprint"));
        StudioSettings.DeleteCustomFormStudio("Blob");
        Assert.Equal(StudioSettings.Studios, StudioSettings.AllFormStudios());
    }

    [Fact]
    public void EachStudioHasItsOwnPromptNodeApartFromTheWorkflowsFixedOnes()
    {
        // StudioNodeId has exactly one key per built-in studio, no two studios share a node, and
        // none uses the nodes 10, 11, 22, 28 or 43 that the render requests already fill.
        Assert.Equal(StudioSettings.Studios.OrderBy(s => s), StudioSettings.StudioNodeId.Keys.OrderBy(s => s));
        Assert.Equal(StudioSettings.Studios.Length, StudioSettings.StudioNodeId.Values.Distinct().Count());
        Assert.Empty(StudioSettings.StudioNodeId.Values.Intersect(new[] { "10", "11", "22", "28", "43" }));
    }
}
