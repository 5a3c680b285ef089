/*
 * RibbonCommandData holds one ribbon command's strings and converts its three bitmaps to WPF
 * ImageSource values once, at construction. RibbonApplication reads these values to build buttons.
 * RibbonCommandHandler is the ICommand attached to each created button: it allows execution only
 * for a RibbonButton with a name, and sends that button's CommandParameter to the active AutoCAD
 * document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using System;
using System.Drawing;
using System.Windows.Input;
using System.Windows.Media;
using BelviLix.Plugins.Application.Converters;
using BitmapToImageSource = BelviLix.Plugins.Application.Converters.BitmapToImageSource;

namespace BelviLix.Plugins.AutoCAD.Ribbon
{
  public class RibbonCommandData
  {
    public RibbonCommandData(string executeCommand, string commandName, string expandedTooltip,
      string shortTooltip, Bitmap largeImage, Bitmap smallImage, Bitmap tooltipImage)
    {
      ExecCommand = executeCommand;
      CommandName = commandName;
      ExpandedTooltip = expandedTooltip;
      ShortTooltip = shortTooltip;
      LargeImage = BitmapToImageSource.Convert(largeImage);
      SmallImage = BitmapToImageSource.Convert(smallImage);
      TooltipImage = BitmapToImageSource.Convert(tooltipImage);
    }

    public string ExecCommand { get; }
    public string CommandName { get; }
    public string ExpandedTooltip { get; }
    public string ShortTooltip { get; }
    public ImageSource LargeImage { get; }
    public ImageSource SmallImage { get; }
    public ImageSource TooltipImage { get; }
  }

  public class RibbonCommandHandler : ICommand
  {
    /// <summary>
    /// Both accessors discard their handlers, so subscribers are never told to query CanExecute
    /// again.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
      add
      {
        //nothing to do for now..can be used later to disable button if some specific action not met (for ex: new command requires something, that was pressed before)
      }
      remove
      {
      }
    }

    public bool CanExecute(object parameter)
    {
      return parameter is RibbonButton &&
             !string.IsNullOrEmpty((parameter as RibbonButton)?.Name);
    }

    public void Execute(object parameter)
    {
      Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      // Without an active document, nothing is sent.
      if (parameter is RibbonButton ribbonButton && document != null)
      {
        // The trailing space ends the command string the way Enter does on the AutoCAD command
        // line.
        document.SendStringToExecute(ribbonButton.CommandParameter + " ", true, false, false);
      }
    }
  }
}
