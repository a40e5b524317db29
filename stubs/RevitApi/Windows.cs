// Stand-in for the host program's ribbon library (Autodesk.Windows in AdWindows): not the real
// product. It keeps tabs and panels as plain objects; brushes are only stored.
using System;
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        private RibbonTab _active;
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab ActiveTab
        {
            get => _active;
            set { _active = value; value?.RaiseInitializing(); }
        }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string AutomationName { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsActive
        {
            get => ComponentManager.Ribbon.ActiveTab == this;
            set { if (value) ComponentManager.Ribbon.ActiveTab = this; }
        }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public event EventHandler Initializing;
        internal void RaiseInitializing() => Initializing?.Invoke(this, EventArgs.Empty);
    }

    public class RibbonPanelSource
    {
        public string AutomationName { get; set; }
        public string Title { get; set; }
    }

    public class RibbonPanel
    {
        private object _titleBarBackground;
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
        public System.Windows.Media.Brush CustomPanelTitleBarBackground
        {
            get => (System.Windows.Media.Brush)_titleBarBackground;
            set => _titleBarBackground = value;
        }
    }
}
