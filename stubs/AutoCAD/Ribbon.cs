// Stand-in for the AutoCAD ribbon API (Autodesk.Windows): the ribbon as plain objects, with no drawing on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// Never null in this stub, unlike AutoCAD, where Ribbon stays null until the ribbon has
        /// been created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        // Host side: reports every item now on the ribbon as initialized, as the ribbon does once it is shown.
        public static void InitializeItems()
        {
            List<RibbonItem> items = Ribbon?.Tabs.SelectMany(t => t.Panels).SelectMany(p => p.Source?.Items ?? new List<RibbonItem>()).ToList();
            items?.ForEach(i => ItemInitialized?.Invoke(Ribbon, new RibbonItemEventArgs(i)));
        }
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item)
        {
            Item = item;
        }

        public RibbonItem Item { get; }
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        /// <summary>
        /// Setting ActiveTab here only stores the tab and leaves every IsActive as it was, unlike
        /// AutoCAD, where it switches the shown tab.
        /// </summary>
        public RibbonTab ActiveTab { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsActive { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public string KeyTip { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public bool IsToolTipEnabled { get; set; }
    }

    public class RibbonPanelBreak : RibbonItem
    {
    }

    public class RibbonButton : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public Orientation Orientation { get; set; }
    }

    public class RibbonSplitButton : RibbonButton
    {
        public bool IsSplit { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public ImageSource ExpandedImage { get; set; }
        public bool IsHelpEnabled { get; set; }
    }
}
