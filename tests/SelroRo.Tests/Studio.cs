using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using SelroRo;
using Xunit;
using sd = System.Drawing;
using swf = System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the plug-in as Rhino does, on the stand-ins: an Eto application on its own UI thread with
/// Rhino's main window, a document with the named views Front and Top, the plug-in and its command
/// created, and the image-service stand-in on this machine. Settings live in a temporary folder.
/// </summary>
public static class Studio
{
    public static readonly ImageServer Services;
    static readonly string ServicesUrl;
    static Application _app;

    static Studio()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "selroro-" + Guid.NewGuid().ToString("N")));
        int port = FreePort();
        Services = new ImageServer(port);
        Services.Start();
        ServicesUrl = "http://127.0.0.1:" + port;
        var ready = new ManualResetEventSlim();
        Application app = null;
        // The UI thread touches no field of this class: it would wait for this constructor.
        var ui = new Thread(() =>
        {
            app = new Application();
            var main = new Form { Title = "Rhino" };
            RhinoEtoApp.MainWindow = main;
            var doc = RhinoDoc.Create(null);
            foreach (var name in new[] { "Front", "Top" }) doc.NamedViews.Add(name, doc.Views.ActiveView.ActiveViewport.Id);
            new SelroRoPlugIn();
            new SelroRoStudioCommand();
            app.AsyncInvoke(ready.Set);
            app.Run(main);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        _app = app;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>No saved settings; keys and service URLs from the environment, pointing at the stand-in.</summary>
    public static void Reset()
    {
        File.Delete(StudioSettings.PathForDisplay());
        Environment.SetEnvironmentVariable("BFL_API_URL", ServicesUrl + "/v1/flux-kontext-pro");
        Environment.SetEnvironmentVariable("RUNCOMFY_API_BASE", ServicesUrl);
        Environment.SetEnvironmentVariable("BFL_API_KEY", "flux-key");
        Environment.SetEnvironmentVariable("RUNCOMFY_API_KEY", "comfy-key");
        Environment.SetEnvironmentVariable("COMFY_ORG_API_KEY", null);
        Environment.SetEnvironmentVariable("RUNCOMFY_DEPLOYMENT_ID", "dep-1");
        while (Services.Requests.TryDequeue(out _)) { }
    }

    /// <summary>Runs the plug-in's command, as typed at Rhino's prompt, and returns the window it opened.</summary>
    public static StudioPanel Open()
    {
        Reset();
        On(CloseAll);
        Assert.True(On(() => RhinoApp.RunScript("SelroRoStudio", false)));
        return On(() => _app.Windows.OfType<StudioPanel>().Single());
    }

    public static void CloseAll()
    {
        // Closing a window closes the ones it owns too.
        foreach (var window in _app.Windows.Where(w => w != RhinoEtoApp.MainWindow))
            if (!((swf.Form)window.ControlObject).IsDisposed) window.Close();
    }

    public static IEnumerable<Window> Windows => On(() => _app.Windows);

    public static void On(Action action) => _app.Invoke(action);

    public static T On<T>(Func<T> func)
    {
        T result = default;
        _app.Invoke(() => result = func());
        return result;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!On(condition))
        {
            if (DateTime.Now > end) throw new TimeoutException("waited " + seconds + " s");
            Thread.Sleep(100);
        }
    }

    public static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

    public static T Get<T>(StudioPanel panel, string field) => On(() => Get<T>((object)panel, field));

    /// <summary>Clicks the button, first bringing up the tab it is on, as its user would.</summary>
    public static void Press(Eto.Forms.Button button) => On(() =>
    {
        var native = (swf.Button)button.ControlObject;
        for (var parent = native.Parent; parent != null; parent = parent.Parent)
            if (parent is swf.TabPage page) ((swf.TabControl)page.Parent).SelectedTab = page;
        native.PerformClick();
    });

    /// <summary>The control of that type and text among the root's children, at any depth.</summary>
    public static T Find<T>(Control root, string text) where T : Control => On(() =>
        Descendants((swf.Control)root.ControlObject).Select(c => c.Tag).OfType<T>().First(c => ((swf.Control)c.ControlObject).Text == text));

    public static Eto.Forms.Button Find(Control root, string text) => Find<Eto.Forms.Button>(root, text);

    /// <summary>The button of that text beside the control, in the layout that holds it.</summary>
    public static Eto.Forms.Button FindBeside(Control control, string text) =>
        Find((Control)On(() => ((swf.Control)control.ControlObject).Parent.Tag), text);

    static IEnumerable<swf.Control> Descendants(swf.Control control) =>
        control.Controls.Cast<swf.Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>Whether the control is shown whole inside each control that holds it, up to its window, so its user can click it.</summary>
    public static bool OnScreen(Control control) => On(() =>
    {
        var native = (swf.Control)control.ControlObject;
        var bounds = native.Parent.RectangleToScreen(native.Bounds);
        for (var holder = native.Parent; holder != null; holder = holder.Parent)
            if (!holder.RectangleToScreen(holder.ClientRectangle).Contains(bounds)) return false;
        return native.Visible && !bounds.IsEmpty;
    });

    public static string Status(StudioPanel panel) => On(() => Get<Label>((object)panel, "_statusLabel").Text);

    /// <summary>Raises a Windows Forms mouse event (Down, Move or Up) on the control, with the left button.</summary>
    public static void Mouse(Control control, string what, int x, int y) => On(() =>
        typeof(swf.Control).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(control.ControlObject, new object[] { new swf.MouseEventArgs(swf.MouseButtons.Left, 1, x, y, 0) }));

    public static void Choose(StudioPanel panel, string dropDown, string item) => On(() =>
    {
        var list = Get<DropDown>((object)panel, dropDown);
        list.SelectedIndex = Enumerable.Range(0, list.Items.Count).Single(i => list.Items[i].Text == item);
    });

    /// <summary>What the canvas shows now.</summary>
    public static sd.Bitmap Canvas(StudioPanel panel) => On(() =>
    {
        var ms = new MemoryStream();
        Get<Eto.Drawing.Bitmap>((object)panel, "_workingBitmap").Save(ms, Eto.Drawing.ImageFormat.Png);
        return new sd.Bitmap(ms);
    });

    public static sd.Bitmap Decode(byte[] png) => new sd.Bitmap(new MemoryStream(png));

    /// <summary>A digest of the image's size and pixels, to tell two images apart.</summary>
    public static string Pixels(sd.Bitmap image)
    {
        var area = new sd.Rectangle(0, 0, image.Width, image.Height);
        var data = image.LockBits(area, sd.Imaging.ImageLockMode.ReadOnly, sd.Imaging.PixelFormat.Format32bppArgb);
        var bytes = new byte[data.Stride * data.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        image.UnlockBits(data);
        using (var sha = System.Security.Cryptography.SHA1.Create())
            return image.Width + "x" + image.Height + ":" + Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Presses (when given) something that opens a message box or a file or folder dialog, and answers it as
    /// its user would: OK, or the path typed in. Returns the message box's text.
    /// </summary>
    public static string Answer(Action press, string path = null)
    {
        if (press != null) _app.AsyncInvoke(press);
        swf.Form modal = null;
        WaitFor(() => (modal = swf.Application.OpenForms.Cast<swf.Form>()
            .LastOrDefault(f => f.Modal && f.GetType().DeclaringType != null && f.Visible)) != null);
        return On(() =>
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            string text = (string)modal.GetType().GetField("msgbox_text", flags)?.GetValue(modal);
            var dialog = modal.GetType().GetField("owner", flags)?.GetValue(modal);
            if (dialog is swf.FolderBrowserDialog folder) folder.SelectedPath = path;
            else if (dialog != null)
                modal.Controls.Cast<swf.Control>().Single(c => c.GetType() == typeof(swf.ComboBox)
                    && ((swf.ComboBox)c).DropDownStyle == swf.ComboBoxStyle.DropDown).Text = path;
            modal.Controls.OfType<swf.Button>().First(b => b.Text == "OK" || b.Text == "Save" || b.Text == "Open").PerformClick();
            return text;
        });
    }

    /// <summary>Set when the gear's click has returned: the dialog has closed and the Studio has refreshed its lists.</summary>
    static ManualResetEventSlim _gearReturned;

    /// <summary>Presses the gear and returns the settings dialog it opened.</summary>
    public static SettingsDialog OpenSettings(StudioPanel panel)
    {
        var gear = (swf.Button)Find(panel, "⚙").ControlObject;
        var returned = _gearReturned = new ManualResetEventSlim();
        _app.AsyncInvoke(() => { gear.PerformClick(); returned.Set(); });
        WaitFor(() => _app.Windows.OfType<SettingsDialog>().Any(d => ((swf.Form)d.ControlObject).Visible));
        return On(() => _app.Windows.OfType<SettingsDialog>().Single());
    }

    public static void CloseSettings(SettingsDialog dialog)
    {
        On(() => dialog.Close());
        Assert.True(_gearReturned.Wait(TimeSpan.FromSeconds(60)));
    }

    /// <summary>The workflow overrides of a RunComfy request that reached the stand-in.</summary>
    public static JsonElement Overrides(ImageServer.Received request) =>
        JsonDocument.Parse(request.Body).RootElement.GetProperty("overrides");

    public static string Node(JsonElement overrides, string node) =>
        overrides.TryGetProperty(node, out var n) ? n.GetProperty("inputs").GetProperty("value").ToString() : null;

    /// <summary>Captures, renders and waits until the render has ended, well or not.</summary>
    public static void CaptureAndRender(StudioPanel panel)
    {
        Press(Get<Eto.Forms.Button>(panel, "_captureBtn"));
        Press(Get<Eto.Forms.Button>(panel, "_renderBtn"));
        WaitFor(() => Get<Eto.Forms.Button>((object)panel, "_captureBtn").Enabled);
    }
}

/// <summary>A test-only HTTP listener on this machine that answers each request as the test says.</summary>
public sealed class ScriptedServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    public readonly string Url;
    public readonly ConcurrentQueue<string> Bodies = new ConcurrentQueue<string>();
    public readonly ConcurrentQueue<System.Collections.Specialized.NameValueCollection> Headers =
        new ConcurrentQueue<System.Collections.Specialized.NameValueCollection>();

    /// <param name="answer">Path and body in; status and a string or byte[] body out.</param>
    /// <param name="host">The host name in its URL, for a server that stands for another host.</param>
    public ScriptedServer(Func<string, string, (int, object)> answer, string host = "127.0.0.1")
    {
        Url = "http://" + host + ":" + Studio.FreePort();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (body.Length > 0) Bodies.Enqueue(body);
                Headers.Enqueue(context.Request.Headers);
                var (status, reply) = answer(context.Request.Url.PathAndQuery, body);
                var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes((string)reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
