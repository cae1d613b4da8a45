/*
 * Drives the Studio panel end to end through its controls and checks what comes out. Each test
 * opens a panel and sets drop-downs and text. It presses buttons and then checks the status text,
 * the canvas pixels, the files written to fresh temp folders and the requests recorded in
 * Studio.Services. Private controls and fields are reached by their field names through
 * Studio.Get, and control reads and writes are wrapped in Studio.On. A file or folder dialog is
 * answered by wrapping the press in Studio.Answer with the path to return. Work that finishes
 * later is awaited with Studio.WaitFor before anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Eto.Forms;
using Rhino.UI;
using SelroRo;
using Xunit;
using sd = System.Drawing;
using swf = System.Windows.Forms;

/// <summary>
/// One test a job of the plug-in, run as its user runs it: the command opens the Studio, the test
/// presses its buttons and reads the canvas, the status line, the files written and what reached
/// the image-service stand-in.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts with its own
    /// newly opened panel.
    /// </summary>
    readonly StudioPanel _panel = Studio.Open();

    /// <summary>
    /// Closes all Studio windows after each test, so windows a test leaves open, such as the
    /// multi-view results form, do not carry over into the next one.
    /// </summary>
    public void Dispose() => Studio.On(Studio.CloseAll);

    /// <summary>
    /// Looks up a button by the name of its private field on the panel, for example "_captureBtn".
    /// </summary>
    Button Btn(string field) => Studio.Get<Button>(_panel, field);

    /// <summary>
    /// Status texts are compared exactly, including the two spaces on each side of the middle dot.
    /// </summary>
    string Status => Studio.Status(_panel);

    /// <summary>
    /// Makes a new folder under the system temp path, named by a GUID in "N" format (32 hex digits,
    /// no hyphens), so saves from different tests do not share a folder.
    /// </summary>
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Fails unless exactly one request was recorded, then returns that request's node overrides.
    /// </summary>
    static JsonElement OnlyRender() => Studio.Overrides(Assert.Single(Studio.Services.Requests));

    /// <summary>Chooses the render style and studio, captures and renders, and returns what the workflow received.</summary>
    JsonElement Render(string style, string studio)
    {
        Studio.Choose(_panel, "_renderStyleDropDown", style);
        Studio.Choose(_panel, "_studioDropDown", studio);
        Studio.CaptureAndRender(_panel);
        return OnlyRender();
    }

    [Fact]
    public void CommandOpensTheStudioOwnedByRhinosWindowAndEscClosesIt()
    {
        // The panel's native object is a Windows Forms Form, which exposes the Visible and Owner
        // properties checked here.
        var form = (swf.Form)_panel.ControlObject;
        Assert.True(Studio.On(() => form.Visible));
        // Owner must be the very same object as Rhino's main window control, not merely an equal
        // one.
        Assert.Same(RhinoEtoApp.MainWindow.ControlObject, Studio.On(() => form.Owner));
        // OnKeyDown is protected on Control, so reflection calls it to deliver an Escape key press
        // as if it were typed; the panel must then be gone from Studio.Windows.
        Studio.On(() => typeof(swf.Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(form, new object[] { new swf.KeyEventArgs(swf.Keys.Escape) }));
        Assert.DoesNotContain(_panel, Studio.Windows);
    }

    [Fact]
    public void CaptureShowsTheViewportAtTheChosenRatioAndSaveWritesTheCanvas()
    {
        // A 1:1 capture is 1024 by 1024; after switching to 4:3 and capturing again, the width
        // stays 1024 and the height becomes 1024 × 3/4 = 768.
        Studio.Choose(_panel, "_ratioDropDown", "1:1");
        Studio.Press(Btn("_captureBtn"));
        Assert.Equal(new sd.Size(1024, 1024), Studio.Canvas(_panel).Size);
        Studio.Choose(_panel, "_ratioDropDown", "4:3");
        Studio.Press(Btn("_captureBtn"));
        Assert.Equal("captured  ·  click render (full capture)", Status);
        var canvas = Studio.Canvas(_panel);
        Assert.Equal(new sd.Size(1024, 768), canvas.Size);

        string path = Path.Combine(TempDir(), "canvas.png");
        // Answer supplies the path as the save dialog's reply during the press. The save completes
        // later, so the test waits for a status starting with "saved".
        Studio.Answer(() => Studio.Press(Btn("_saveBtn")), path);
        Studio.WaitFor(() => Status.StartsWith("saved"));
        // The PNG on disk is decoded and must match the canvas pixel for pixel.
        Assert.Equal(Studio.Pixels(canvas), Studio.Pixels(Studio.Decode(File.ReadAllBytes(path))));
    }

    [Fact]
    public void RenderSendsCaptureStylesAndPromptThenShowsTheResultUntilReset()
    {
        // The prompt typed into the private _promptBox must come back unchanged as node 28 of the
        // overrides.
        Studio.On(() => Studio.Get<TextArea>((object)_panel, "_promptBox").Text = "glass tower");
        var overrides = Render("Night", "ZHA");

        Assert.Equal("rendered  ·  save or capture another view", Status);
        var request = Assert.Single(Studio.Services.Requests);
        // The path carries the deployment id, and Key is the key the request was sent with;
        // comfy-key is what StudioSettings.RunComfyKey gives from the environment when nothing is
        // saved.
        Assert.Equal("/deployments/dep-1/inference", request.Path);
        Assert.Equal("comfy-key", request.Key);
        // Node ids and their values are compared as strings; for Night with ZHA, node 11 holds "8"
        // and node 43 holds "3".
        Assert.Equal("8", Studio.Node(overrides, "11"));
        Assert.Equal("3", Studio.Node(overrides, "43"));
        Assert.Equal("glass tower", Studio.Node(overrides, "28"));

        // _fullCapturePng holds the capture as PNG bytes. After rendering, the canvas differs from
        // the capture, and Reset must put the capture back on the canvas.
        var capture = Studio.Pixels(Studio.Decode(Studio.Get<byte[]>(_panel, "_fullCapturePng")));
        Assert.NotEqual(capture, Studio.Pixels(Studio.Canvas(_panel)));
        Studio.Press(Btn("_resetBtn"));
        Assert.Equal(capture, Studio.Pixels(Studio.Canvas(_panel)));
    }

    [Fact]
    public void RenderErrorsAndCancelShowInTheStatusLine()
    {
        // OnRender is private, so reflection calls it with a null sender before anything has been
        // captured; the panel answers with "capture first" and records no request.
        Studio.On(() => typeof(StudioPanel).GetMethod("OnRender", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(_panel, new object[] { null, EventArgs.Empty }));
        Assert.Equal("capture first", Status);

        // With RUNCOMFY_API_KEY cleared, the submit comes back Unauthorized, and the status shows
        // that after an "error: " prefix.
        Environment.SetEnvironmentVariable("RUNCOMFY_API_KEY", null);
        Studio.CaptureAndRender(_panel);
        Assert.StartsWith("error: Submit failed [Unauthorized]", Status);

        Environment.SetEnvironmentVariable("RUNCOMFY_API_KEY", "comfy-key");
        Studio.Press(Btn("_renderBtn"));
        // A count of two means the refused submit plus this render, which confirms that the call
        // made before any capture sent nothing. Cancel is pressed once the second request is
        // recorded, and the capture button becoming enabled again marks the job as ended.
        Studio.WaitFor(() => Studio.Services.Requests.Count == 2);
        Studio.Press(Btn("_cancelBtn"));
        Studio.WaitFor(() => Btn("_captureBtn").Enabled);
        Assert.Equal("cancelled", Status);
    }

    [Fact]
    public void StyleTransferAsksForAReferenceImageAndSendsItAsNode22()
    {
        // The reference bar starts hidden, and its button shows only once Style Transfer is
        // chosen.
        var refBar = Studio.Get<Panel>(_panel, "_refImageBar");
        Assert.False(Studio.On(() => refBar.Visible));
        Studio.Choose(_panel, "_renderStyleDropDown", "Style Transfer");
        Assert.True(Studio.OnScreen(Btn("_refImageBtn")));
        // Without a reference image, the render stops before any request is recorded and the
        // status asks for an image.
        Studio.CaptureAndRender(_panel);
        Assert.Equal("upload a reference image for style transfer", Status);
        Assert.Empty(Studio.Services.Requests);

        string reference = Path.Combine(TempDir(), "reference.png");
        // A blank 64 × 64 PNG is enough as a reference; the status then names only the file, not
        // its full path.
        using (var image = new sd.Bitmap(64, 64)) image.Save(reference, sd.Imaging.ImageFormat.Png);
        Studio.Answer(() => Studio.Press(Btn("_refImageBtn")), reference);
        Studio.WaitFor(() => Status == "ref: reference.png");
        Studio.Press(Btn("_renderBtn"));
        // Waiting for the capture button to be enabled again ensures the render has ended before
        // its request is read.
        Studio.WaitFor(() => Btn("_captureBtn").Enabled);

        var overrides = OnlyRender();
        Assert.Equal("7", Studio.Node(overrides, "11"));
        // The reference arrives in node 22 as a JPEG data URI even though a PNG file was picked,
        // and the style value in node 11 becomes "7".
        Assert.StartsWith("data:image/jpeg;base64,", overrides.GetProperty("22").GetProperty("inputs").GetProperty("image").GetString());
    }

    [Fact]
    public void MultiViewRendersEachTickedCameraAndSavesThemAll()
    {
        // Ending on "open" leaves the popup shown, so its refresh button can be pressed.
        for (int press = 0; press < 3; press++) Studio.Press(Btn("_camerasBtn"));  // open, close, open again
        var names = Studio.Get<List<string>>(_panel, "_cameraNames");
        var checks = Studio.Get<List<CheckBox>>(_panel, "_cameraChecks");
        // The first camera entry is null and is saved as Active_Viewport; Front and Top are the
        // document's named views.
        Assert.Equal(new[] { null, "Front", "Top" }, Studio.On(() => names.ToArray()));
        Studio.On(() => checks[1].Checked = true);
        // After Front is ticked, refresh keeps the ticks: the first entry and Front stay on, Top
        // stays off, and the button label counts two cameras.
        Studio.Press(Studio.Find(Studio.Get<Panel>(_panel, "_cameraPopupContent"), "↺ refresh"));
        Assert.Equal(new bool?[] { true, true, false }, Studio.On(() => checks.Select(c => c.Checked).ToArray()));
        Assert.Equal("2 Cameras ▾", Studio.On(() => Btn("_camerasBtn").Text));

        // One request is sent per ticked camera, and each request carries a different image in
        // node 10.
        Studio.CaptureAndRender(_panel);
        Assert.Equal("rendered 2 cameras  ·  showing multi-view", Status);
        var sent = Studio.Services.Requests.Select(r => Studio.Overrides(r).GetProperty("10").GetProperty("inputs").GetProperty("image").GetString()).ToArray();
        Assert.Equal(2, sent.Length);
        Assert.NotEqual(sent[0], sent[1]);

        // The results open in a separate form whose title contains "Multi-view". Its Save All
        // button takes a folder and writes one PNG per camera, named render_ plus the camera.
        var results = Studio.On(() => Studio.Windows.OfType<Form>().Single(w => w.Title.Contains("Multi-view")));
        string folder = TempDir();
        Studio.Answer(() => Studio.Press(Studio.Find(results, "💾 Save All")), folder);
        Studio.WaitFor(() => Directory.GetFiles(folder).Length == 2);
        Assert.Equal(new[] { "render_Active_Viewport.png", "render_Front.png" },
                     Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    /// <summary>
    /// Simulates a drag as one Down, one Move and one Up event at canvas coordinates.
    /// </summary>
    void Drag(Control canvas, int x1, int y1, int x2, int y2)
    {
        Studio.Mouse(canvas, "Down", x1, y1);
        Studio.Mouse(canvas, "Move", x2, y2);
        Studio.Mouse(canvas, "Up", x2, y2);
    }

    [Fact]
    public void FormFindingSendsTheRegionWithFourSeedsAndLoopsTheVariations()
    {
        // Once _paintRect has a width, points 20 pixels in from its corner fall on the shown
        // capture.
        Studio.Choose(_panel, "_themeDropDown", "Form Finding");
        Studio.Press(Btn("_captureBtn"));
        var canvas = Studio.Get<Drawable>(_panel, "_imageView");
        Studio.WaitFor(() => Studio.Get<Eto.Drawing.RectangleF>((object)_panel, "_paintRect").Width > 0);
        var shown = Studio.Get<Eto.Drawing.RectangleF>(_panel, "_paintRect");
        int x = (int)shown.X + 20, y = (int)shown.Y + 20;
        // A drag of 2 by 100 is rejected as too small, while 200 by 150 is accepted as a
        // selection.
        Drag(canvas, x, y, x + 2, y + 100);
        Assert.Equal("too small — drag again", Status);
        Drag(canvas, x, y, x + 200, y + 150);
        Assert.StartsWith("selected ", Status);

        // One render sends four requests with seeds 42, 1042, 2042 and 3042, which is 42 plus 0,
        // 1000, 2000 and 3000. The seeds are sorted before comparing, so the order the requests
        // were recorded in does not matter, and every request carries BuildPrompt("BIG").
        Studio.Press(Btn("_renderBtn"));
        Studio.WaitFor(() => Status.Contains("(looping)"));
        var requests = Studio.Services.Requests.Select(r => JsonDocument.Parse(r.Body).RootElement).ToArray();
        Assert.Equal(new[] { 42, 1042, 2042, 3042 }, requests.Select(r => r.GetProperty("seed").GetInt32()).OrderBy(s => s));
        Assert.All(requests, r => Assert.Equal(FluxClient.BuildPrompt("BIG"), r.GetProperty("prompt").GetString()));
        // While the variations loop, the canvas must change to a different picture within the
        // limit given to WaitFor.
        string first = Studio.Pixels(Studio.Canvas(_panel));
        Studio.WaitFor(() => Studio.Pixels(Studio.Canvas(_panel)) != first, 5);
        // Holding the mouse button down in the middle of a drag freezes the loop: the canvas stays
        // the same for 1500 ms until the button is released.
        Studio.Mouse(canvas, "Down", x + 300, y + 150);
        Studio.Mouse(canvas, "Move", x + 500, y + 300);
        string dragging = Studio.Pixels(Studio.Canvas(_panel));
        System.Threading.Thread.Sleep(1500);
        Assert.Equal(dragging, Studio.Pixels(Studio.Canvas(_panel)));
        Studio.Mouse(canvas, "Up", x + 500, y + 300);

        string folder = TempDir();
        // In this theme Save takes a folder and writes all four variations, named
        // formfinding_BIG_1.png through formfinding_BIG_4.png.
        Studio.Answer(() => Studio.Press(Btn("_saveBtn")), folder);
        Studio.WaitFor(() => Directory.GetFiles(folder).Length == 4);
        Assert.Equal(Enumerable.Range(1, 4).Select(i => "formfinding_BIG_" + i + ".png"),
                     Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));

        // Once the selection is cleared, Render is disabled again.
        Studio.Press(Btn("_clearSelBtn"));
        Assert.Equal("selection cleared", Status);
        Assert.False(Studio.On(() => Btn("_renderBtn").Enabled));
    }

    [Fact]
    public void SavedKeysPersistAndTheNextRequestUsesThem()
    {
        // The key field shows the key currently in use, here the environment's comfy-key.
        var dialog = Studio.OpenSettings(_panel);
        var edits = Studio.On(() => Studio.Get<Dictionary<string, TextBox>>(dialog, "_keyEdits"));
        Assert.Equal("comfy-key", Studio.On(() => edits["RUNCOMFY_API_KEY"].Text));
        // Surrounding spaces are trimmed on save, so the file holds exactly "saved-key" in quotes.
        Studio.On(() => edits["RUNCOMFY_API_KEY"].Text = " saved-key ");
        Assert.Equal("API keys saved and applied.", Studio.Answer(() => Studio.Press(Studio.Find(dialog, "Save keys"))));
        Assert.Contains("\"saved-key\"", File.ReadAllText(StudioSettings.PathForDisplay()));
        // Reset to defaults empties the field, yet the next request still sends saved-key, so
        // neither this reset nor closing the dialog drops the saved key.
        Studio.Press(Studio.Find(dialog, "Reset to defaults"));
        Assert.Equal("", Studio.On(() => edits["RUNCOMFY_API_KEY"].Text));
        Studio.CloseSettings(dialog);

        Studio.CaptureAndRender(_panel);
        Assert.Equal("saved-key", Assert.Single(Studio.Services.Requests).Key);
    }

    [Fact]
    public void EditedPromptsChangeTheNextRenderAndResetPutsTheDefaultBack()
    {
        var dialog = Studio.OpenSettings(_panel);
        // Prompt editors are kept in _renderEdits and _studioEdits, keyed by style or studio name,
        // and each editor has its own save and reset buttons beside it.
        var night = Studio.On(() => Studio.Get<Dictionary<string, TextArea>>(dialog, "_renderEdits")["Night"]);
        var zha = Studio.On(() => Studio.Get<Dictionary<string, TextArea>>(dialog, "_studioEdits")["ZHA"]);
        Studio.On(() => { night.Text = "night edited"; zha.Text = "zha edited"; });
        Assert.Equal("Night prompt saved.", Studio.Answer(() => Studio.Press(Studio.FindBeside(night, "save"))));
        Assert.Equal("ZHA prompt saved.", Studio.Answer(() => Studio.Press(Studio.FindBeside(zha, "save"))));
        Studio.CloseSettings(dialog);

        var overrides = Render("Night", "ZHA");
        Assert.Equal("8", Studio.Node(overrides, "11"));
        Assert.Equal("night edited", Studio.Node(overrides, "28"));
        // The studio prompt goes to the node that StudioSettings.StudioNodeId maps ZHA to, while
        // the style prompt stays in node 28.
        Assert.Equal("zha edited", Studio.Node(overrides, StudioSettings.StudioNodeId["ZHA"]));

        dialog = Studio.OpenSettings(_panel);
        night = Studio.On(() => Studio.Get<Dictionary<string, TextArea>>(dialog, "_renderEdits")["Night"]);
        Assert.Equal("night edited", Studio.On(() => night.Text));
        // The reset button beside the editor restores the built-in text and clears the edited
        // state.
        Studio.Press(Studio.FindBeside(night, "reset"));
        Assert.Equal(StudioSettings.RenderPromptDefault("Night"), Studio.On(() => night.Text));
        Assert.False(StudioSettings.IsRenderPromptEdited("Night"));
    }

    [Fact]
    public void CustomStylesAreCheckedListedInTheDropDownsAndSendTheirPrompt()
    {
        var dialog = Studio.OpenSettings(_panel);
        var name = Studio.On(() => Studio.Get<TextBox>(dialog, "_newName"));
        var prompt = Studio.On(() => Studio.Get<TextArea>(dialog, "_newPrompt"));
        var theme = Studio.On(() => Studio.Get<DropDown>(dialog, "_newTheme"));
        var add = Studio.Find(dialog, "Add style");
        // Fills in the name, the prompt and the theme index (0 for Render, 1 for Form Finding),
        // presses Add style and returns the message shown.
        string Add(string newName, string newPrompt, int newTheme)
        {
            Studio.On(() => { name.Text = newName; prompt.Text = newPrompt; theme.SelectedIndex = newTheme; });
            return Studio.Answer(() => Studio.Press(add));
        }
        // A prompt of only a space counts as missing, and a name that is already built in, such as
        // ZHA, is refused.
        Assert.Equal("Name and prompt are both required.", Add("Blueprint", " ", 0));
        Assert.Equal("That name matches a built-in style. Pick another.", Add("ZHA", "x", 0));
        Assert.Equal("Added 'Blueprint' to Render styles.", Add("Blueprint", "blue lines", 0));
        Assert.Equal("Added 'Blob' to Form Finding styles.", Add("Blob", "soft blob", 1));
        Assert.Equal("Added 'Temp' to Render styles.", Add("Temp", "t", 0));
        // Each added style gets a row labelled with its group and name, two spaces apart, with a
        // delete button beside it.
        Assert.All(new[] { "[Render]  Blueprint", "[Render]  Temp", "[Form Finding]  Blob" },
                   row => Assert.True(Studio.OnScreen(Studio.FindBeside(Studio.Find<Label>(dialog, row), "delete"))));
        // Deleting Temp leaves only Blueprint among the custom render styles.
        Studio.Press(Studio.FindBeside(Studio.Find<Label>(dialog, "[Render]  Temp"), "delete"));
        Assert.Equal(new[] { "Blueprint" }, StudioSettings.CustomRenderStyles().Keys);
        Studio.CloseSettings(dialog);

        // Blob, a custom Form Finding style, is picked in the studio drop-down, and the custom
        // render prompt lands in node 28.
        var overrides = Render("Blueprint", "Blob");
        Assert.Equal("8", Studio.Node(overrides, "11"));
        Assert.Equal("blue lines", Studio.Node(overrides, "28"));
    }
}
