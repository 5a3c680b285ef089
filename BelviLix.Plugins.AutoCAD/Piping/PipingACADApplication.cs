/*
 * Adapts the piping application to AutoCAD. The constructor installs PipingACADService as the
 * PipingService, and both command overrides run InitializeApp before handing off to the base
 * command. GetPipingSystems joins three system lists into one, and product hyperlinks come from
 * the shared MagiComUtils instance.
 */
using BelviLix.Plugins.AutoCAD.ACAD;
using BelviLix.Plugins.Application.Piping;
using BelviLix.Plugins.MagiCOM;
using System;
using System.Collections.Generic;
using System.Windows;

namespace BelviLix.Plugins.AutoCAD.Piping
{
  public class PipingACADApplication : PipingApplication
  {
    public PipingACADApplication(string pluginName)
      : base(pluginName)
    {
      PipingService = new PipingACADService();
    }

    public override void CommandInsertPumpProduct()
    {
      // Refreshes platform settings and checks BelviLix before the base command runs; a failed
      // check only shows a message, so the base command still runs.
      InitializeApp();
      base.CommandInsertPumpProduct();
    }

    public override void CommandViewPumpProduct(string userPrompt)
    {
      // Same preparation as CommandInsertPumpProduct; a failed check only shows a message, and the
      // view command still runs.
      InitializeApp();
      base.CommandViewPumpProduct(userPrompt);
    }

    public override List<BelviLixProjectSystem> GetPipingSystems()
    {
      List<BelviLixProjectSystem> availableSystems = new List<BelviLixProjectSystem>();
      // The list is built in a fixed order: heating/cooling first, then sprinkler, then water.
      // Nothing removes duplicates across the three sources.
      availableSystems.AddRange(AutoCadSystemsService.GetPipingHeatingAndCoolingSystems());
      availableSystems.AddRange(AutoCadSystemsService.GetSprinklerSystems());
      availableSystems.AddRange(AutoCadSystemsService.GetWaterSystems());

      return availableSystems;
    }

    public override string GetProductHyperlink(string id)
    {
      return MagiComUtils.GetMagiComUtilsInstance().GetPartHyperlink(id);
    }

    /// <summary>
    /// Both callers keep the default belviLixRequired = true. Any exception, from
    /// ReadPlatformSettings or from the throw below, is shown in one message box. With null
    /// CustomerData the settings refresh is skipped and the caption is null.
    /// </summary>
    private void InitializeApp(bool belviLixRequired = true)
    {
      try
      {
        if (CustomerData != null)
        {
          CustomerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
        }

        // Throwing here sends the failure into the same catch, so every error is shown the same
        // way.
        if (belviLixRequired && !MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded())
        {
          throw new Exception("BelviLix is required for this operation.");
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, CustomerData?.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    private bool BelviLixLoaded()
    {
      // This check passes the minimum version held by BelviLixVersion, which the parameterless
      // check in InitializeApp does not.
      return MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(new BelviLixVersion().Version, true);
    }

    private void BelviLixNotLoaded()
    {
      MessageBox.Show("BelviLix is required for this operation.", CustomerData.ApplicationName, MessageBoxButton.OK,
        MessageBoxImage.Hand);
    }

    private class BelviLixVersion
    {
      /// <summary>
      /// Minimum BelviLix version passed to the load check.
      /// </summary>
      private const int IntVersion = 20170000;

      public int Version
      {
        get { return IntVersion; }
      }
    }
  }
}
