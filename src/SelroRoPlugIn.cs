using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

// Rhino identifies a plug-in by its assembly's Guid.
[assembly: System.Runtime.InteropServices.Guid("5b0c4d1e-7a3f-4f8e-9c2d-1e6b8a4f3c70")]

namespace SelroRo
{
    public class SelroRoPlugIn : PlugIn
    {
    }

    /// <summary>Opens the Studio window, owned by Rhino's main window.</summary>
    public class SelroRoStudioCommand : Command
    {
        public override string EnglishName => "SelroRoStudio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            new StudioPanel { Owner = RhinoEtoApp.MainWindow }.Show();
            return Result.Success;
        }
    }
}
