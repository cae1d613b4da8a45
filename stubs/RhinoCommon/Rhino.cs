// Stand-in for RhinoCommon (the part SelroRo calls): the application, the active document with its
// views and named views, view capture, plug-ins and commands. No modelling and no rendering engine:
// a view is a name, and capturing it draws that name on a plain image.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using sd = System.Drawing;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the command of that English name on the active document, as typed at Rhino's prompt.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var command = Command.Registered.FirstOrDefault(c => c.EnglishName == script.Trim());
            return command != null && command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }
    }

    public class RhinoDoc
    {
        RhinoDoc()
        {
            Views = new ViewTable();
            NamedViews = new NamedViewTable(Views);
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>A new document with one Perspective view; it becomes the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => ActiveDoc = new RhinoDoc();

        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }
    }
}

namespace Rhino.DocObjects
{
    public class ViewInfo
    {
        internal ViewInfo(string name, string projection) { Name = name; Projection = projection; }
        public string Name { get; }
        internal string Projection { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly List<ViewInfo> _views = new List<ViewInfo>();
        readonly ViewTable _viewTable;
        internal NamedViewTable(ViewTable viewTable) { _viewTable = viewTable; }

        /// <summary>Saves the viewport's view under a name; here the saved view is a camera named so.</summary>
        public int Add(string name, Guid viewportId)
        {
            if (_viewTable.ActiveView.ActiveViewport.Id != viewportId) return -1;
            _views.Add(new ViewInfo(name, name));
            return _views.Count - 1;
        }

        public int FindByName(string name) => _views.FindIndex(v => v.Name == name);

        public bool Restore(int index, RhinoViewport viewport)
        {
            if (index < 0 || index >= _views.Count) return false;
            viewport.Projection = _views[index].Projection;
            return true;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        /// <summary>Nothing is on screen here to redraw.</summary>
        public void Redraw() { }
    }

    public class RhinoViewport
    {
        readonly Stack<string> _pushed = new Stack<string>();
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>What the viewport shows: Perspective, or a restored named view.</summary>
        internal string Projection { get; set; } = "Perspective";

        public void PushViewProjection() => _pushed.Push(Projection);

        public bool PopViewProjection()
        {
            if (_pushed.Count == 0) return false;
            Projection = _pushed.Pop();
            return true;
        }
    }

    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>A plain image of Width x Height with the name of what the view shows on it.</summary>
        public sd.Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (Width <= 0 || Height <= 0) return null;
            var bitmap = new sd.Bitmap(Width, Height);
            using (var g = sd.Graphics.FromImage(bitmap))
            using (var font = new sd.Font(sd.FontFamily.GenericSansSerif, Math.Max(8, Height / 12f)))
            {
                g.Clear(sd.Color.FromArgb(160, 160, 165));
                g.FillRectangle(sd.Brushes.WhiteSmoke, Width / 4, Height / 3, Width / 2, Height / 3);
                g.DrawString(sourceView.ActiveViewport.Projection, font, sd.Brushes.Black, 10, 10);
            }
            return bitmap;
        }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        /// <summary>Rhino creates each command of a plug-in it loads; creating one registers it.</summary>
        protected Command() { Registered.Add(this); }

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window; the host sets it.</summary>
        public static Eto.Forms.Window MainWindow { get; set; }
    }
}
