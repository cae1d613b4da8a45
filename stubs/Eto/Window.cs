// Stand-in for Eto.Forms' windows, application, dialogs and event types (the part SelroRo calls),
// handing on to Windows Forms.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.Forms
{
    public enum Orientation { Horizontal, Vertical }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum WindowStyle { Default, None }
    public enum WindowState { Normal, Maximized, Minimized }
    public enum BorderType { Bezel, None }
    public enum WrapMode { None, Word }
    public enum MessageBoxType { Information }
    public enum DialogResult { None, Ok, Cancel }
    public enum Keys { None, Escape }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public class MouseEventArgs : EventArgs
    {
        internal MouseEventArgs(swf.MouseButtons buttons, sd.Point location)
        {
            Buttons = (buttons.HasFlag(swf.MouseButtons.Left) ? MouseButtons.Primary : 0)
                    | (buttons.HasFlag(swf.MouseButtons.Right) ? MouseButtons.Alternate : 0)
                    | (buttons.HasFlag(swf.MouseButtons.Middle) ? MouseButtons.Middle : 0);
            Location = new PointF(location.X, location.Y);
        }
        public MouseButtons Buttons { get; }
        public PointF Location { get; }
    }

    public class KeyEventArgs : EventArgs
    {
        internal KeyEventArgs(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    public class PaintEventArgs : EventArgs
    {
        internal PaintEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    public abstract class Window : Control
    {
        bool _resizable = true, _borderless;

        internal Window() : base(new swf.Form { KeyPreview = true, StartPosition = swf.FormStartPosition.CenterScreen })
        {
            NativeForm.FormClosing += (s, e) =>
            {
                var args = new CancelEventArgs();
                Closing?.Invoke(this, args);
                e.Cancel = args.Cancel;
            };
            // A closed window lets go of its content, which the code may show again in another.
            NativeForm.FormClosed += (s, e) => NativeForm.Controls.Clear();
        }

        internal swf.Form NativeForm => (swf.Form)Native;

        public event EventHandler<CancelEventArgs> Closing;

        public string Title { get => NativeForm.Text; set => NativeForm.Text = value; }

        public Control Content
        {
            // Eto's Window.Content can be read and replaces the earlier content when set. In this
            // stub, Content has no getter, and setting it adds the new control beside any earlier
            // one.
            set { value.Native.Dock = swf.DockStyle.Fill; NativeForm.Controls.Add(value.Native); }
        }

        public Point Location
        {
            get => new Point(NativeForm.Left, NativeForm.Top);
            set { NativeForm.StartPosition = swf.FormStartPosition.Manual; NativeForm.Location = new sd.Point(value.X, value.Y); }
        }

        public Size MinimumSize { set => NativeForm.MinimumSize = new sd.Size(value.Width, value.Height); }
        public bool Topmost { set => NativeForm.TopMost = value; }
        public Window Owner { set => NativeForm.Owner = value?.NativeForm; }
        public bool Resizable { set { _resizable = value; UpdateBorder(); } }
        public WindowStyle WindowStyle { set { _borderless = value == WindowStyle.None; UpdateBorder(); } }

        void UpdateBorder() => NativeForm.FormBorderStyle = _borderless ? swf.FormBorderStyle.None
            : _resizable ? swf.FormBorderStyle.Sizable : swf.FormBorderStyle.FixedSingle;

        public WindowState WindowState
        {
            get => NativeForm.WindowState == swf.FormWindowState.Maximized ? WindowState.Maximized
                 : NativeForm.WindowState == swf.FormWindowState.Minimized ? WindowState.Minimized : WindowState.Normal;
            set => NativeForm.WindowState = value == WindowState.Maximized ? swf.FormWindowState.Maximized
                 : value == WindowState.Minimized ? swf.FormWindowState.Minimized : swf.FormWindowState.Normal;
        }

        public void Minimize() => WindowState = WindowState.Minimized;
        public void Close() => NativeForm.Close();
    }

    public class Form : Window
    {
        public void Show() => NativeForm.Show();
    }

    public class Dialog : Window
    {
        public void ShowModal(Control owner) => NativeForm.ShowDialog(OwnerOf(owner));
    }

    public class Screen
    {
        public static Screen PrimaryScreen => new Screen();
        public RectangleF WorkingArea
        {
            get { var area = swf.Screen.PrimaryScreen.WorkingArea; return new RectangleF(area.X, area.Y, area.Width, area.Height); }
        }
    }

    /// <summary>The UI thread's application: Invoke runs an action there and waits for it.</summary>
    public class Application
    {
        readonly swf.Control _uiThread = new swf.Control();

        public Application()
        {
            _uiThread.CreateControl();
            var handle = _uiThread.Handle;
            Instance = this;
        }

        public static Application Instance { get; private set; }

        public void Invoke(Action action)
        {
            if (_uiThread.InvokeRequired) _uiThread.Invoke(action);
            else action();
        }

        public void AsyncInvoke(Action action) => _uiThread.BeginInvoke(action);

        /// <summary>The windows that are open; read on the UI thread.</summary>
        public IEnumerable<Window> Windows => swf.Application.OpenForms.Cast<swf.Form>().Select(f => f.Tag).OfType<Window>().ToList();

        public void Run(Form mainForm) => swf.Application.Run(mainForm.NativeForm);
    }

    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type)
        {
            swf.MessageBox.Show(Control.OwnerOf(parent), text, caption, swf.MessageBoxButtons.OK, swf.MessageBoxIcon.Information);
            return DialogResult.Ok;
        }
    }

    public class FileFilter
    {
        readonly string _name;
        readonly string[] _extensions;
        public FileFilter(string name, params string[] extensions) { _name = name; _extensions = extensions; }
        internal string ToNative() => _name + "|" + string.Join(";", _extensions.Select(e => "*" + e));
    }

    public abstract class FileDialog
    {
        public string FileName { get; set; }
        public string Title { get; set; }
        public List<FileFilter> Filters { get; } = new List<FileFilter>();

        internal abstract swf.FileDialog Create();

        public DialogResult ShowDialog(Control parent)
        {
            using (var dialog = Create())
            {
                dialog.FileName = FileName;
                if (Title != null) dialog.Title = Title;
                dialog.Filter = string.Join("|", Filters.Select(f => f.ToNative()));
                var result = dialog.ShowDialog(Control.OwnerOf(parent));
                FileName = dialog.FileName;
                return result == swf.DialogResult.OK ? DialogResult.Ok : DialogResult.Cancel;
            }
        }
    }

    public class SaveFileDialog : FileDialog
    {
        internal override swf.FileDialog Create() => new swf.SaveFileDialog();
    }

    public class OpenFileDialog : FileDialog
    {
        internal override swf.FileDialog Create() => new swf.OpenFileDialog();
    }

    public class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            using (var dialog = new swf.FolderBrowserDialog { Description = Title, SelectedPath = Directory ?? "" })
            {
                var result = dialog.ShowDialog(Control.OwnerOf(parent));
                Directory = dialog.SelectedPath;
                return result == swf.DialogResult.OK ? DialogResult.Ok : DialogResult.Cancel;
            }
        }
    }
}
