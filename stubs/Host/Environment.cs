// Stand-in of the host's shell (ABB.Robotics.RobotStudio.Environment and its diff windows): command
// buttons, document windows, ribbon tabs, dialogs and the progress bar. The host itself is not
// rebuilt; this lets the add-in's commands and windows run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ABB.Robotics.RobotStudio.Environment
{
    public class ExecuteCommandEventArgs : EventArgs
    {
        public ExecuteCommandEventArgs(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// Set by the handler; the host reports the command's failure or completion through it.
        /// </summary>
        public Task CompletionTask { get; set; }
    }

    public class UpdateCommandUIEventArgs : EventArgs
    {
        public UpdateCommandUIEventArgs(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public bool Enabled { get; set; }
    }

    public class TrackCommandBarControlEventArgs : EventArgs
    {
        public TrackCommandBarControlEventArgs(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// The tooltip that tells why a disabled command is disabled.
        /// </summary>
        public string DisabledReason { get; set; }
    }

    public class CommandBarButton
    {
        static readonly Dictionary<string, CommandBarButton> _buttons = new Dictionary<string, CommandBarButton>();

        public event EventHandler<ExecuteCommandEventArgs> ExecuteCommand;
        public event EventHandler<UpdateCommandUIEventArgs> UpdateCommandUI;
        public event EventHandler<TrackCommandBarControlEventArgs> TrackCommandBarControl;

        public static CommandBarButton FromID(string id)
        {
            CommandBarButton button;
            if (!_buttons.TryGetValue(id, out button))
                _buttons.Add(id, button = new CommandBarButton());
            return button;
        }
    }

    public class Window
    {
        public static Window ActiveWindow { get; set; }

        public object Tag { get; set; }
        public string Caption { get; set; }
        public Control Control { get; set; }

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        public void Close()
        {
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel)
                return;
            UIEnvironment.Windows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DocumentWindow : Window
    {
        readonly Dictionary<string, bool> _tabVisibility = new Dictionary<string, bool>();

        /// <summary>
        /// Whether ribbon tabs not named by SetTabVisibility show while this window is active.
        /// </summary>
        public bool DefaultTabVisibility { get; set; } = true;

        public void SetTabVisibility(string tabName, bool visible)
        {
            _tabVisibility[tabName] = visible;
        }
    }

    public class WindowCollection : IEnumerable<Window>
    {
        readonly List<Window> _windows = new List<Window>();

        public void Add(Window window)
        {
            _windows.Add(window);
            Window.ActiveWindow = window;
        }

        internal void Remove(Window window)
        {
            _windows.Remove(window);
            if (Window.ActiveWindow == window)
                Window.ActiveWindow = _windows.LastOrDefault();
        }

        public IEnumerable<Window> FindWindows<T>() where T : Window
        {
            return _windows.Where(w => w is T).ToList();
        }

        public IEnumerator<Window> GetEnumerator() => _windows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RibbonTab
    {
        public RibbonTab(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class UIEnvironment
    {
        public static WindowCollection Windows { get; } = new WindowCollection();

        public static Dictionary<string, RibbonTab> RibbonTabs { get; } = new[] { "Home", "Modeling", "Simulation", "Controller", "RAPID" }.ToDictionary(n => n, n => new RibbonTab(n));

        public static RibbonTab ActiveRibbonTab { get; set; }

        /// <summary>
        /// Raised when the host's message loop has nothing else to do.
        /// </summary>
        public static event EventHandler Idle
        {
            add { Application.Idle += value; }
            remove { Application.Idle -= value; }
        }
    }

    public static class ShellTaskDialog
    {
        public static DialogResult ShowQuestionYesNo(string text)
        {
            return MessageBox.Show(text, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }

    public static class ProgressPane
    {
        static Form _pane;

        public static void SetupProgressBar(string caption, bool indeterminate)
        {
            RemoveProgressBar();
            _pane = new Form { Text = caption, Width = 300, Height = 80, FormBorderStyle = FormBorderStyle.FixedToolWindow, ControlBox = false };
            _pane.Controls.Add(new ProgressBar { Dock = DockStyle.Fill, Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks });
            _pane.Show();
        }

        public static void RemoveProgressBar()
        {
            _pane?.Close();
            _pane = null;
        }
    }
}

namespace RobotStudio.UI.Rapid.DiffDocumentWindows
{
    public enum DiffTextType
    {
        Unknown
    }

    /// <summary>
    /// A document window that shows two texts side by side.
    /// </summary>
    public class DiffFileWindow : DocumentWindow
    {
        public DiffFileWindow(string leftTitle, string rightTitle, string leftText, string rightText, DiffTextType textType)
        {
            Caption = leftTitle + " / " + rightTitle;
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(TextView(leftText));
            split.Panel2.Controls.Add(TextView(rightText));
            Control = split;
        }

        public string Category { get; private set; }

        public void SetCategoryToCompare()
        {
            Category = "Compare";
        }

        static TextBox TextView(string text)
        {
            return new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = (text ?? string.Empty).Replace("\r", "").Replace("\n", "\r\n") };
        }
    }
}
