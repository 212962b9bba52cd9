/*
 * Stand-in for Renga's API: Renga is a CAD host that does not run here, so this assembly holds
 * only the members the plug-in calls, shaped like the COM interop (Application interface,
 * ApplicationClass class), and the host's own side: the running application that every new
 * ApplicationClass() sees, the primary panel as it was received, actions that can be clicked,
 * message boxes printed to the console, and a project whose model keeps the objects created in it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Renga
{
    public interface IPlugin
    {
        bool Initialize(string pluginFolder);
        void Stop();
    }

    public interface Application
    {
        IUI UI { get; }
        IProject Project { get; }
        int GetMainWindowHandle();
    }

    /// <summary>
    /// Every instance sees the same running application, as COM hands out the running Renga.
    /// </summary>
    public class ApplicationClass : Application
    {
        private static readonly HostUI RunningUI = new HostUI();
        private static HostProject _project;

        public IUI UI => RunningUI;
        // Null until the host creates a project.
        public IProject Project => _project;
        // The stand-in has no main window.
        public int GetMainWindowHandle() => 0;

        // Host side.
        public HostUI HostUI => RunningUI;
        public HostProject CreateProject() => _project = new HostProject();
        public void CloseProject() => _project = null;
    }

    public enum MessageIcon
    {
        MessageIcon_Warning,
        MessageIcon_Error
    }

    public interface IUI
    {
        IUIPanelExtension CreateUIPanelExtension();
        IAction CreateAction();
        IImage CreateImage();
        IDropDownButton CreateDropDownButton();
        void ShowMessageBox(MessageIcon icon, string title, string message);
        void AddExtensionToPrimaryPanel(IUIPanelExtension panel);
    }

    public interface IAction
    {
        string DisplayName { get; set; }
        string ToolTip { get; set; }
        IImage Icon { get; set; }
        bool Enabled { get; set; }
        bool Checkable { get; set; }
        bool Checked { get; set; }
    }

    public interface IImage
    {
        void LoadFromFile(string path);
    }

    public interface IDropDownButton
    {
        string ToolTip { get; set; }
        IImage Icon { get; set; }
        void AddAction(IAction action);
        void AddSeparator();
    }

    public interface IUIPanelExtension
    {
        void AddToolButton(IAction action);
        void AddDropDownButton(IDropDownButton button);
    }

    /// <summary>Raises Triggered each time its action is clicked.</summary>
    public class ActionEventSource
    {
        public event EventHandler Triggered;

        public ActionEventSource(IAction action)
        {
            ((HostAction)action).Clicked += () => Triggered?.Invoke(action, EventArgs.Empty);
        }
    }

    public class HostUI : IUI
    {
        /// <summary>What was added to the primary panel, in order.</summary>
        public List<HostPanel> PrimaryPanel { get; } = new List<HostPanel>();

        public IUIPanelExtension CreateUIPanelExtension() => new HostPanel();
        public IAction CreateAction() => new HostAction();
        public IImage CreateImage() => new HostImage();
        public IDropDownButton CreateDropDownButton() => new HostDropDown();
        public void ShowMessageBox(MessageIcon icon, string title, string message) =>
            Console.WriteLine("[" + icon + "] " + title + ": " + message);
        public void AddExtensionToPrimaryPanel(IUIPanelExtension panel) => PrimaryPanel.Add((HostPanel)panel);
    }

    public class HostAction : IAction
    {
        internal event System.Action Clicked;

        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public IImage Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Checkable { get; set; }
        public bool Checked { get; set; }

        /// <summary>Does what a click does: nothing while disabled.</summary>
        public void Trigger()
        {
            if (Enabled)
                Clicked?.Invoke();
        }
    }

    public class HostImage : IImage
    {
        public string FilePath { get; private set; }

        public void LoadFromFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Image not found", path);
            FilePath = path;
        }
    }

    public class HostDropDown : IDropDownButton
    {
        /// <summary>Entries in order; null stands for a separator.</summary>
        public List<HostAction> Entries { get; } = new List<HostAction>();
        public string ToolTip { get; set; }
        public IImage Icon { get; set; }
        public void AddAction(IAction action) => Entries.Add((HostAction)action);
        public void AddSeparator() => Entries.Add(null);
    }

    public class HostPanel : IUIPanelExtension
    {
        /// <summary>Tool buttons (HostAction) and drop-downs (HostDropDown), in order.</summary>
        public List<object> Items { get; } = new List<object>();
        public void AddToolButton(IAction action) => Items.Add(action);
        public void AddDropDownButton(IDropDownButton button) => Items.Add(button);
    }

    public static class EntityTypes
    {
        public static readonly Guid LinkedModel3D = new Guid("5a1d9d5e-6c1b-4f61-9f0e-3d2c7a8b4e10");
    }

    public interface IProject
    {
        IModel Model { get; }
        IOperation CreateOperation();
    }

    public interface IOperation
    {
        void Start();
        void Apply();
        void Rollback();
    }

    public interface IModel
    {
        INewEntityArgs CreateNewEntityArgs();
        IModelObject CreateObject(INewEntityArgs args);
        IReadOnlyList<IModelObject> GetObjects();
    }

    public interface INewEntityArgs
    {
        Guid TypeId { get; set; }
        string FilePath { get; set; }
    }

    public interface IModelObject
    {
        int Id { get; }
    }

    public class HostProject : IProject
    {
        private readonly HostModel _model = new HostModel();
        public IModel Model => _model;
        public IOperation CreateOperation() => new HostOperation(_model);
    }

    public class HostOperation : IOperation
    {
        private readonly HostModel _model;
        internal readonly List<HostModelObject> Created = new List<HostModelObject>();

        internal HostOperation(HostModel model) { _model = model; }

        public void Start() => _model.Current = this;

        /// <summary>Keeps what was created in the operation.</summary>
        public void Apply()
        {
            if (_model.Current != this) throw new InvalidOperationException("Operation is not started");
            _model.Objects.AddRange(Created);
            _model.Current = null;
        }

        /// <summary>Drops what was created in the operation.</summary>
        public void Rollback()
        {
            if (_model.Current == this) _model.Current = null;
            Created.Clear();
        }
    }

    public class HostModel : IModel
    {
        internal readonly List<IModelObject> Objects = new List<IModelObject>();
        internal HostOperation Current;
        private int _nextId = 1;

        public INewEntityArgs CreateNewEntityArgs() => new HostEntityArgs();

        public IModelObject CreateObject(INewEntityArgs args)
        {
            if (Current == null)
                throw new InvalidOperationException("No operation is started");
            if (args.TypeId != EntityTypes.LinkedModel3D)
                throw new ArgumentException("Unknown entity type " + args.TypeId);
            if (string.IsNullOrEmpty(args.FilePath) || !Path.IsPathRooted(args.FilePath) || !File.Exists(args.FilePath))
                throw new ArgumentException("Not an existing absolute file: " + args.FilePath);
            var created = new HostModelObject(_nextId++, args.FilePath);
            Current.Created.Add(created);
            return created;
        }

        public IReadOnlyList<IModelObject> GetObjects() => Objects.ToArray();
    }

    public class HostEntityArgs : INewEntityArgs
    {
        public Guid TypeId { get; set; }
        public string FilePath { get; set; }
    }

    public class HostModelObject : IModelObject
    {
        internal HostModelObject(int id, string filePath) { Id = id; FilePath = filePath; }
        public int Id { get; }
        /// <summary>The file the linked model was created from.</summary>
        public string FilePath { get; }
    }
}
