// Stand-in for Rhino, doing Rhino's part for SelroRo and no more: the Eto application and a main
// window standing for Rhino's, a document whose named views are the names given on the command
// line, the plug-in loaded and its command run, until the main window closes.
//   usage: RhinoHost.exe path/to/SelroRo.dll [named view ...]
using System;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var app = new Application();
        var doc = RhinoDoc.Create(null);
        var viewportId = doc.Views.ActiveView.ActiveViewport.Id;
        foreach (var name in args.Skip(1)) doc.NamedViews.Add(name, viewportId);

        var main = new Form { Title = "Rhino (stand-in)", Size = new Size(640, 400) };
        main.Content = new Label { Text = "Rhino stand-in. Named views: " + string.Join(", ", args.Skip(1)) };
        RhinoEtoApp.MainWindow = main;

        // Rhino creates the plug-in, then each of its commands.
        var types = Assembly.LoadFrom(args[0]).GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t))) Activator.CreateInstance(type);
        var commands = types.Where(t => typeof(Command).IsAssignableFrom(t))
                            .Select(t => (Command)Activator.CreateInstance(t)).ToList();

        // The commands run once the main window is up, as if typed at Rhino's prompt.
        app.AsyncInvoke(() => { foreach (var command in commands) RhinoApp.RunScript(command.EnglishName, false); });
        app.Run(main);
    }
}
