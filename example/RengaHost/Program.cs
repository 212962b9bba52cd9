/*
 * Start example: does Renga's part for the plug-in and no more. It loads LuchRenderInit as Renga
 * would, with the plug-in folder (its own output, where the build copies the plug-in, the pages
 * and the .rndesc), creates a project, prints the primary panel as the Renga stand-in holds it,
 * and calls Stop. Like a host, it prints what the plug-in throws and goes on: here every WPF part
 * throws, for WPF does not run on this machine.
 */
using System;
using System.Linq;
using Renga;

string pluginFolder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
var plugin = new LuchRenderPlugin.LuchRenderInit();
var app = new ApplicationClass();

Run("Initialize", () => Console.WriteLine("Initialize: " + plugin.Initialize(pluginFolder)));
app.CreateProject();

foreach (var panel in app.HostUI.PrimaryPanel)
{
    Console.WriteLine("Primary panel:");
    foreach (var item in panel.Items)
    {
        if (item is HostAction button)
        {
            Console.WriteLine("  [" + button.DisplayName + "]" + (button.ToolTip != null ? "  " + button.ToolTip : ""));
            continue;
        }
        var dropDown = (HostDropDown)item;
        Console.WriteLine("  [▼] " + dropDown.ToolTip);
        foreach (var entry in dropDown.Entries)
        {
            if (entry == null)
                Console.WriteLine("      ----");
            else if (!entry.Enabled)
                Console.WriteLine("      " + entry.DisplayName + ":");
            else
                Console.WriteLine("      " + (entry.Checkable ? (entry.Checked ? "(x) " : "( ) ") : "") + entry.DisplayName);
        }
    }
}

Run("Stop", plugin.Stop);

static void Run(string step, Action action)
{
    try
    {
        action();
    }
    catch (Exception ex)
    {
        Console.WriteLine(step + " threw: " + ex.GetType().Name + ": " + ex.Message.Split('\n').First());
    }
}
