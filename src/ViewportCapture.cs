using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Display;

namespace SelroRo
{
    /// <summary>
    /// Captures of the active document's viewport, as PNG bytes at an exact pixel size, for the
    /// Studio canvas and the multi-view render.
    /// </summary>
    public static class ViewportCapture
    {
        /// <summary>The active document's named views, in table order.</summary>
        public static List<string> GetNamedViews()
        {
            var names = new List<string>();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return names;
            foreach (var view in doc.NamedViews) names.Add(view.Name);
            return names;
        }

        public static byte[] CaptureWithSettings(int width, int height) => Capture(ActiveView(), width, height);

        /// <summary>
        /// Shows the named view in the active viewport for the capture, then puts the viewport's
        /// own view back.
        /// </summary>
        public static byte[] CaptureNamedView(string name, int width, int height)
        {
            var doc = RhinoDoc.ActiveDoc;
            var view = ActiveView();
            int index = doc.NamedViews.FindByName(name);
            if (index < 0) throw new ArgumentException("named view not found: " + name);
            var viewport = view.ActiveViewport;
            viewport.PushViewProjection();
            try
            {
                doc.NamedViews.Restore(index, viewport);
                return Capture(view, width, height);
            }
            finally
            {
                viewport.PopViewProjection();
                view.Redraw();
            }
        }

        static RhinoView ActiveView() =>
            RhinoDoc.ActiveDoc?.Views.ActiveView ?? throw new InvalidOperationException("no active view to capture");

        static byte[] Capture(RhinoView view, int width, int height)
        {
            var capture = new ViewCapture { Width = width, Height = height };
            using (var bitmap = capture.CaptureToBitmap(view) ?? throw new InvalidOperationException("view capture failed"))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
