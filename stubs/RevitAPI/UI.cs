// A stand-in for the host's API (Revit), not the real thing: the add-in interfaces, a ribbon that
// records what is put on it, and a task dialog that writes to standard output. No WPF here: image
// properties take object.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Imitates the host's add-in entry points and ribbon: interfaces for applications, commands
    /// and availability checks, panels that keep each added item in a list so callers can read it
    /// back, and a task dialog reduced to console output with a fixed answer.
    /// </summary>
    public enum TransactionMode
    {
        Manual
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
            Option = option;
        }

        public RegenerationOption Option { get; private set; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string VersionNumber { get; set; }
    }

    public class ControlledApplication
    {
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }

        public View ActiveView
        {
            get { return Document.ActiveView; }
            set { Document.ActiveView = value; }
        }

        public View ActiveGraphicalView => Document.ActiveView;
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; private set; }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; private set; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; private set; }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        public object LargeImage { get; set; }
    }

    /// <summary>
    /// A bare RibbonItem stands for a separator.
    /// </summary>
    public class RibbonItem
    {
        public string Name { get; protected set; }
        public string ItemText { get; protected set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            Data = data;
            Name = data.Name;
            ItemText = data.Text;
        }

        private PushButtonData Data { get; set; }
        public string AssemblyName => Data.AssemblyName;
        public string ClassName => Data.ClassName;

        public string AvailabilityClassName
        {
            get { return Data.AvailabilityClassName; }
            set { Data.AvailabilityClassName = value; }
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> m_items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IList<RibbonItem> GetItems() => m_items.ToList();

        public RibbonItem AddItem(PushButtonData data)
        {
            PushButton button = new PushButton(data);
            m_items.Add(button);
            return button;
        }

        /// <summary>
        /// The two buttons are appended as two ordinary items, the same as two AddItem calls, where
        /// the host shows them stacked in one slot of the panel.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(PushButtonData data1, PushButtonData data2) => new List<RibbonItem> { AddItem(data1), AddItem(data2) };

        public void AddSeparator() => m_items.Add(new RibbonItem());
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> m_panels = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            m_panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => m_panels.ToList();
    }

    public enum TaskDialogIcon
    {
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Retry = 16
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Retry = 4
    }

    /// <summary>
    /// Show writes the title and the text to standard output and answers with the first common
    /// button (Ok, then Retry), or None when there is none.
    /// </summary>
    public class TaskDialog
    {
        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title);
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent }.Where(t => !string.IsNullOrEmpty(t)))
            {
                Console.WriteLine(text);
            }
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Ok))
                return TaskDialogResult.Ok;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Retry))
                return TaskDialogResult.Retry;
            return TaskDialogResult.None;
        }
    }
}
