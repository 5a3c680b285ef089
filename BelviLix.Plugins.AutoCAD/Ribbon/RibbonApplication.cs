/*
 * Adds a "BelviLix Plugins" ribbon tab to AutoCAD with one panel per manufacturer. The panel gets
 * either one button or a split button holding every command. CreateRibbonPanel is the entry point:
 * if the ribbon does not exist yet, a 200 ms DispatcherTimer retries until it does. The tab,
 * panel, split button and buttons are each looked up by title, text or name before anything is
 * created, so repeated calls and plugins sharing the tab reuse existing items. m_RibbonPanel is
 * set first, and the button helpers depend on it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Windows;

namespace BelviLix.Plugins.AutoCAD.Ribbon
{
  public class RibbonApplication
  {
    /// <summary>
    /// Static, so this field holds only the timer most recently started by any instance. Each tick
    /// stops its own timer through sender, not through this field.
    /// </summary>
    private static DispatcherTimer s_componentManagerTimer;
    private readonly string m_manufacturerName;
    private readonly System.Collections.Generic.List<RibbonCommandData> m_commandList;
    private readonly string m_splitButtonId;
    private const string PluginRibbonTabTitle = "BelviLix Plugins";
    private RibbonPanel m_RibbonPanel;
    private RibbonSplitButton m_ribbonSplitButton;
    private RibbonButton m_ribbonButton;

    public RibbonApplication(string manufacturerName, System.Collections.Generic.List<RibbonCommandData> commandList,
      string splitButtonId = "")
    {
      m_manufacturerName = manufacturerName;
      m_commandList = commandList;
      // A null or empty id falls back to the manufacturer name, e.g. ("Pumps", list, "") gives a
      // split button with the text "Pumps".
      m_splitButtonId = string.IsNullOrEmpty(splitButtonId) ? m_manufacturerName : splitButtonId;
    }

    public void CreateRibbonPanel()
    {
      try
      {
        if (ComponentManager.Ribbon == null)
        {
          SetComponentManagerTimer();
          return;
        }

        m_RibbonPanel = GetPluginRibbonPanel();

        // A split button is used for two or more commands, or when the panel already has an item
        // with the split id as its text. So a one-command plugin whose split button already exists
        // joins it instead of adding a separate button.
        bool splitButtonExists = m_RibbonPanel.Source.Items.ToList().Exists(s => s.Text == m_splitButtonId);
        bool isSplitButton = m_commandList.Count >= 2 || splitButtonExists;

        if (isSplitButton)
        {
          GetPluginRibbonSplitButton();

          foreach (RibbonCommandData commandData in m_commandList)
          {
            AddButtonToRibbonSplitButton(commandData);
          }
        }
        else
        {
          // With zero commands and no existing split button, nothing is added.
          if (m_commandList.Count == 1)
          {
            GetPluginRibbonButton();
            CreateAndAddButton();
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void SetComponentManagerTimer()
    {
      s_componentManagerTimer = new DispatcherTimer(DispatcherPriority.Normal)
      {
        Interval = TimeSpan.FromMilliseconds(200),
        IsEnabled = true,
      };

      s_componentManagerTimer.Tick += OnComponentManagerTimer;
      s_componentManagerTimer.Start();
    }

    private void OnComponentManagerTimer(object sender, EventArgs e)
    {
      // Ticks return without doing anything until the ribbon exists.
      if (null == ComponentManager.Ribbon)
      {
        return;
      }

      // Stop the ticking timer before rebuilding so CreateRibbonPanel runs only once per timer.
      ((DispatcherTimer)sender).Stop();
      ((DispatcherTimer)sender).IsEnabled = false;
      CreateRibbonPanel();
    }

    private RibbonPanel GetPluginRibbonPanel()
    {
      RibbonControl myRibbon = ComponentManager.Ribbon;
      // The tab that was active is saved here and restored at the end, so the plugin tab is active
      // only while its panel is being prepared.
      RibbonTab activeTab = myRibbon.ActiveTab;
      RibbonTab acadTab = new RibbonTab
      {
        Name = PluginRibbonTabTitle,
        Title = PluginRibbonTabTitle,
        Id = PluginRibbonTabTitle
      };
      bool pluginTabExists = false;

      // Tabs are matched by Title; if a match is found, the tab built above is discarded.
      foreach (RibbonTab tab in myRibbon.Tabs)
      {
        if (tab.Title == PluginRibbonTabTitle)
        {
          acadTab = tab;
          pluginTabExists = true;
          break;
        }
      }

      if (!pluginTabExists)
      {
        myRibbon.Tabs.Add(acadTab);
        pluginTabExists = true;
      }

      acadTab.IsActive = true;

      var panelSource = new RibbonPanelSource
      {
        Title = m_manufacturerName
      };
      RibbonPanel acadPanel = new RibbonPanel { Source = panelSource };
      bool pluginPanelExists = false;

      // Panels are matched by Source.Title against the manufacturer name, so each manufacturer
      // gets a single panel in the tab.
      foreach (RibbonPanel panel in acadTab.Panels)
      {
        if (panel.Source.Title == m_manufacturerName)
        {
          acadPanel = panel;
          pluginPanelExists = true;
          break;
        }
      }

      if (!pluginPanelExists)
      {
        acadTab.Panels.Add(acadPanel);
        pluginPanelExists = true;
      }

      acadPanel.IsVisible = true;

      myRibbon.ActiveTab = activeTab;

      return acadPanel;
    }

    private void GetPluginRibbonButton()
    {
      m_ribbonButton = null;

      foreach (RibbonItem ribbonItem in m_RibbonPanel.Source.Items)
      {
        // The match is a substring test on Name and the first hit wins. If nothing matches,
        // m_ribbonButton stays null.
        if (!string.IsNullOrEmpty(ribbonItem.Name) && ribbonItem.Name.Contains(m_commandList[0].CommandName) &&
            ribbonItem is RibbonButton button)
        {
          m_ribbonButton = button;
          return;
        }
      }
    }

    private void CreateAndAddButton()
    {
      // Returns early only if the found button's name equals the command name exactly, or the
      // command name is empty. Example: an existing "Insert pump 2" is found for command "Insert
      // pump" by substring, but the names differ, so a new button is inserted at the front of the
      // panel.
      if (m_ribbonButton != null &&
          (string.IsNullOrEmpty(m_commandList[0].CommandName) ||
           m_commandList[0].CommandName == m_ribbonButton.Name))
      {
        return;
      }

      m_ribbonButton = CreateNewButton(m_commandList[0]);
      m_RibbonPanel.Source.Items.Insert(0, m_ribbonButton);
    }

    private void GetPluginRibbonSplitButton()
    {
      var ribbonSplitButton = new RibbonSplitButton
      {
        Text = m_splitButtonId,
        ShowText = true,
        ShowImage = true,
        IsSplit = true,
        Size = RibbonItemSize.Large
      };

      foreach (RibbonItem ribbonItem in m_RibbonPanel.Source.Items)
      {
        // An existing split button is reused when its Text equals the split id; in that case the
        // one built above is discarded.
        if (ribbonItem is RibbonSplitButton splitButton && !string.IsNullOrEmpty(ribbonItem.Text) &&
            ribbonItem.Text.Equals(ribbonSplitButton.Text))
        {
          m_ribbonSplitButton = splitButton;
          return;
        }
      }

      // A trailing RibbonPanelBreak is removed before the split button is appended, so the break
      // is no longer the panel's last item.
      if (m_RibbonPanel.Source.Items != null &&
          m_RibbonPanel.Source.Items.Any() && m_RibbonPanel.Source.Items.Last() is RibbonPanelBreak)
      {
        m_RibbonPanel.Source.Items.Remove(m_RibbonPanel.Source.Items.Last());
      }

      m_RibbonPanel.Source.Items.Add(ribbonSplitButton);
      m_ribbonSplitButton = ribbonSplitButton;
    }

    private void AddButtonToRibbonSplitButton(RibbonCommandData commandData)
    {
      var ribbonButton = CreateNewButton(commandData);
      bool buttonExists = false;

      foreach (RibbonItem item in m_ribbonSplitButton.Items)
      {
        // Buttons are identified by Name, which equals CommandName. This keeps repeated
        // CreateRibbonPanel calls from adding duplicate entries to the split button.
        if (item.Name.Equals(ribbonButton.Name))
        {
          buttonExists = true;
          break;
        }
      }

      if (!buttonExists)
      {
        m_ribbonSplitButton.Items.Add(ribbonButton);
      }
    }

    private void EnableButtonTooltip(RibbonCommandData commandData, ref RibbonButton button)
    {
      RibbonToolTip toolTip = new RibbonToolTip
      {
        Title = commandData.CommandName,
        Content = commandData.ShortTooltip,
        ExpandedContent = commandData.ExpandedTooltip,
        ExpandedImage = commandData.TooltipImage,
        IsHelpEnabled = false
      };

      button.ToolTip = toolTip;
      button.IsToolTipEnabled = true;
    }

    private RibbonButton CreateNewButton(RibbonCommandData commandData)
    {
      RibbonButton myRibbonButton = new RibbonButton
      {
        CommandParameter = commandData.ExecCommand,
        Text = commandData.CommandName,
        Name = commandData.CommandName,
        Description = commandData.ExpandedTooltip,
        ShowText = true,
        ShowImage = true,
        LargeImage = commandData.LargeImage,
        Image = commandData.SmallImage,
        KeyTip = commandData.CommandName,
        Size = RibbonItemSize.Large,
        Orientation = System.Windows.Controls.Orientation.Vertical,
        CommandHandler = new RibbonCommandHandler()
      };

      EnableButtonTooltip(commandData, ref myRibbonButton);
      return myRibbonButton;
    }
  }
}
