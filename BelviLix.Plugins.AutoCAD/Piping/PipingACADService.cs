using BelviLix.Plugins.AutoCAD.ACAD;
using BelviLix.Plugins.AutoCAD.Utils;
using static BelviLix.Plugins.Models.CustomerData;
using BelviLix.Plugins.Models.Pump;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BelviLix.Plugins.AutoCAD.Piping
{
  /// <summary>
  /// User interaction service for Piping Application
  /// </summary>
  public class PipingACADService : PipingService
  {
    private const string DialogCaption = "Pump pipe selection";

    private readonly MagiComUtils magiCom;
    private QPDManager qpdManager;

    /// <summary>
    /// PipingService service constructor
    /// </summary>
    public PipingACADService()
    {
      magiCom = MagiComUtils.GetMagiComUtilsInstance();
    }

    /// <summary>
    /// Interactive method to read pump piping data from selected part
    /// </summary>
    /// <param name="systems">Available piping systems</param>
    /// <returns>Selected pipework data</returns>
    public override PumpPipeworkData ReadPumpPipeData(List<BelviLixProjectSystem> systems)
    {
      // Prompts again until a pipe gives data or the user cancels; cancel returns null.
      while (true)
      {
        var retVal = SelectObjectsRetVal.FoundRequestedObjects;
        var selection = ACADUtils.SelectObjects("Select the pipe root where to read the data for pump sizing", out retVal, true);

        switch (retVal)
        {
          case SelectObjectsRetVal.FoundRequestedObjects:
            // Only the first selected object is used.
            if (HandleSelection(systems, selection.First(), out var pumpPipeworkData))
              return pumpPipeworkData;
            continue;
          case SelectObjectsRetVal.CloseRequest:
            return null;
          default:
            MessageBox.Show("Selected object is not supported pipe root.", DialogCaption, MessageBoxButton.OK, MessageBoxImage.Information);
            continue;
        }
      }
    }

    /// <summary>
    /// Open BelviLix platform for pump creation
    /// </summary>
    /// <param name="pump">Pump productcode to be selected</param>
    /// <returns>Selected productcode</returns>
    public override string InsertPump(Pump pump)
    {
      string productCode = null;
      try
      {
        // The pump's records must be in a temporary database before the insert command can read
        // them from QpdTempFileName.
        CreateTempDatabase(ref pump);
        AutoCadCommandLine.MagiInsProd(pump.QpdTempFileName, pump.Class, pump.GetSelectedVariant().ID);
        productCode = pump.GetSelectedVariant().GetProductCodeAll();
        // If a step throws, the catch closes and deletes it, and the method then returns null.
        qpdManager.DeleteDB(pump.QpdTempFileName);
      }
      catch (Exception e)
      {
        qpdManager?.CloseDB();
        qpdManager?.DeleteDB(pump.QpdTempFileName);
        MessageBox.Show("Cannot insert pump to BelviLix project." + Environment.NewLine + e.Message,
          "Pump insert operation", MessageBoxButton.OK, MessageBoxImage.Hand);
      }

      return productCode;
    }

    /// <summary>
    /// Manual pump product code selection
    /// </summary>
    /// <param name="userPrompt">AutoCAD selection prompt string</param>
    /// <returns>Selected product code</returns>
    public override string PumpSelection(string userPrompt)
    {
      var retVal = SelectObjectsRetVal.FoundRequestedObjects;

      // Repeats after a wrong pick; cancel or any exception returns null.
      while (retVal == SelectObjectsRetVal.FoundRequestedObjects)
      {
        var selection = ACADUtils.SelectObjects(userPrompt, out retVal, true);
        if (retVal != SelectObjectsRetVal.FoundRequestedObjects)
          return null;

        try
        {
          string handle = selection.First();

          //Check that selected object is not group, it must be pump part 
          if (magiCom.IsPartOfType(handle, (uint)MagiDefines.EWA_PartType.ePumpPart) &&
              magiCom.IsPartOfManufacturer(handle, CustomerSpecificData.ManufacturerName))
          {
            return handle;
          }

          ACADUtils.WriteMessage($"Please select {CustomerSpecificData.ManufacturerName} pump product.");
        }
        catch
        {
          return null;
        }
      }

      return null;
    }

    /// <summary>
    /// Select heating and/or cooling supply and return pipes to manage the project systems
    /// </summary>
    /// <param name="selectedSystems">Selected systems outcome</param>
    /// <returns>True if at least pipe was selected, otherwise false</returns>
    public override bool SelectHeatingAndCoolingPipes(out List<BelviLixProjectSystem> selectedSystems)
    {
      bool anyPipesSelected = false;
      selectedSystems = new List<BelviLixProjectSystem>();
      List<BelviLixProjectSystem> heatingAndCoolingSystems = GetHeatingAndCoolingSystems();

      try
      {
        var retVal = SelectObjectsRetVal.FoundRequestedObjects;
        var selection = ACADUtils.SelectObjects("Please select heating and / or cooling supply and return pipes",
          out retVal, false);
        if (retVal != SelectObjectsRetVal.FoundRequestedObjects)
          return false;

        if (selection != null && selection.Any())
        {
          anyPipesSelected = true;
          // Only pipes and open ends count, and each matching system is added once, keyed by ID;
          // anyPipesSelected is true even when nothing matched.
          foreach (var partHandle in selection.GetHandlesList())
          {
            string partType = magiCom.GetPartAttribute<string>(partHandle, "/part/type/name");
            // Type names are matched case-sensitively here, unlike HandleSelection, which
            // lowercases them.
            if (!(partType.Contains("Pipe") || partType.Contains("Open end")))
              continue;
            string systemId = magiCom.GetPartAttribute<string>(partHandle, "/part/system/id");
            var matchingSystem = heatingAndCoolingSystems.Find(sys => sys.ID.Equals(systemId));
            if (matchingSystem != null && !selectedSystems.Exists(sys => sys.ID.Equals(systemId)))
              selectedSystems.Add(matchingSystem);
          }
        }
      }
      catch
      {
        // On an error, systems found so far stay in selectedSystems.
        return anyPipesSelected;
      }

      return anyPipesSelected;
    }

    /// <summary>
    /// Gets system data for all Heating and Cooling systems with all the projects attributes needed for pump sizing
    /// </summary>
    /// <returns>If found, returns list of systems which can be empty, but otherwise null</returns>
    public override List<BelviLixProjectSystem> GetHeatingAndCoolingSystems()
    {
      try
      {
        // Returns null on failure, not an empty list; SelectHeatingAndCoolingPipes then throws
        // inside its try and returns whatever it has so far.
        return AutoCadSystemsService.GetPipingHeatingAndCoolingSystems();
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Handles selection by detecting valid pumping system and retrieving attributes from it
    /// </summary>
    /// <param name="systems">List of systems</param>
    /// <param name="partHandle">Source selection pipe or open end part to which the pipes is connected</param>
    /// <param name="pipeworkData">Outcome pumping pipework data</param>
    private bool HandleSelection(List<BelviLixProjectSystem> systems, string partHandle, out PumpPipeworkData pipeworkData)
    {
      pipeworkData = new PumpPipeworkData();
      // Lowercased so the Contains checks below ignore case.
      string partType = magiCom.GetPartAttribute<string>(partHandle, "/part/type/name").ToLower();

      // Check that user actually selected a valid source, if open end was selected get the connected part
      if (partType.Contains("open end"))
      {
        int connectionsCount = magiCom.GetPartAttribute<int>(partHandle, "count(/part/connection)");
        // An open end is followed to its connected part only when it has exactly one connection.
        if (connectionsCount == 1)
        {
          partHandle = magiCom.GetPartAttribute<string>(partHandle, "/part/connection[0]/connectedto");
          partType = magiCom.GetPartAttribute<string>(partHandle, "/part/type/name").ToLower();
        }
        else
        {
          MessageBox.Show("Can't find closest pipe.", DialogCaption, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      }
      string partSystemId = magiCom.GetPartAttribute<string>(partHandle, "/part/system/id");
      int systemIndex = systems.FindIndex((BelviLixProjectSystem projectSystem) => { return projectSystem.ID == partSystemId; });
      BelviLixProjectSystem selectedSystem = systemIndex != -1 ? systems[systemIndex] : null;
      // Returns false when the part's system is not in the list or the part is not a pipe, so the
      // caller prompts again.
      if (systemIndex != -1 && partType.Contains("pipe"))
      {
        // Handle all possible pipes
        if (partType.Contains("circ water"))
        {
          MessageBox.Show("Direct circulation water pipe selection is not allowed. Select hot water pipe part.", DialogCaption, MessageBoxButton.OK, MessageBoxImage.Information);
          return false;
        }
        else if (partType.Contains("sprinkler"))
        {
          pipeworkData.Flow = magiCom.GetPartAttribute<double>(partHandle, "/part/qv_sizingflow/ls", 0);
          // Sprinkler pressure drop is read in mbar into its own field; the other types read Pa.
          pipeworkData.PressureDropMbar = magiCom.GetPartAttribute<double>(partHandle, "/part/sprcalc/ptot/mbar", 0);
        }
        else if (partType.Contains("supply"))
        {
          pipeworkData.Flow = magiCom.GetPartAttribute<double>(partHandle, "/part/qv_sizingflow/ls", 0);
          pipeworkData.PressureDrop = magiCom.GetPartAttribute<double>(partHandle, "/part/ptot_sizingflow/pa", 0);
        }
        else if (partType.Contains("cold water"))
        {
          pipeworkData.Flow = magiCom.GetPartAttribute<double>(partHandle, "/part/qv_sizingflow/ls", 0);
          pipeworkData.PressureDrop = magiCom.GetPartAttribute<double>(partHandle, "/part/ptot_sizingflow/pa", 0);
        }
        else if (partType.Contains("hot water"))
        {
          pipeworkData.Flow = magiCom.GetPartAttribute<double>(partHandle, "/part/qv_sizingflow/ls", 0);
          pipeworkData.PressureDrop = magiCom.GetPartAttribute<double>(partHandle, "/part/ptot_sizingflow/pa", 0);
          pipeworkData.CirculationFlow = magiCom.GetPartAttribute<double>(partHandle, "/part/qv_circulationflowsum/ls", 0);
          pipeworkData.CirculationPressureDrop = magiCom.GetPartAttribute<double>(partHandle, "/part/ptot_circulation/pa", 0);
        }

        // Handle temperature & type for different system types
        switch (selectedSystem.SystemTypeID)
        {
          case MagiDefines.EWA_SystemType.eEhSystem:
            pipeworkData.PumpSystemType = MagiDefines.EWA_SystemType.eEhSystem;
            string queryString = "/project/heating/system[" + selectedSystem.Index + "]/temp/supply";
            pipeworkData.SupplyTemp = magiCom.GetPartAttribute<double>(partHandle, queryString);
            break;
          case MagiDefines.EWA_SystemType.eWatSystem:
            // Water systems are split into cold and hot by the part's own system type; other types
            // set no pump system type.
            MagiDefines.EWA_SystemType watSystemType = (MagiDefines.EWA_SystemType)magiCom.GetPartAttribute<int>(partHandle, "/part/system/type/id");
            switch (watSystemType)
            {
              case MagiDefines.EWA_SystemType.eWatSystem:
                pipeworkData.PumpSystemType = MagiDefines.EWA_SystemType.eWatSystem;
                queryString = "/project/water/system[" + selectedSystem.Index + "]/temp/cold";
                pipeworkData.SupplyTemp = magiCom.GetPartAttribute<double>(partHandle, queryString);
                break;
              case MagiDefines.EWA_SystemType.eHotWatSystem:
                pipeworkData.PumpSystemType = MagiDefines.EWA_SystemType.eHotWatSystem;
                queryString = "/project/water/system[" + selectedSystem.Index + "]/temp/hot";
                pipeworkData.SupplyTemp = magiCom.GetPartAttribute<double>(partHandle, queryString);
                queryString = "/project/water/system[" + selectedSystem.Index + "]/temp/circulation";
                pipeworkData.CirculationSupplyTemp = magiCom.GetPartAttribute<double>(partHandle, queryString);
                break;
            }
            break;
          case MagiDefines.EWA_SystemType.eSprSystem:
            pipeworkData.PumpSystemType = MagiDefines.EWA_SystemType.eSprSystem;
            // Sprinkler systems have no supply temperature, so it is set to zero.
            pipeworkData.SupplyTemp = 0;
            break;
        }

        return true;
      }

      return false;
    }

    private void CreateTempDatabase(ref Pump pump)
    {
      // Creates a new manager on every insert; InsertPump uses it later to delete the temp
      // database.
      qpdManager = new QPDManager(nameof(BelviLix.Plugins.AutoCAD));
      qpdManager.OpenTempDb(ref pump);
      // Pump records are written only when the temp database did not already provide them.
      if (pump.GetTempDatabaseDataSource() == TempDatabaseDataSource.NOT_SET)
      {
        qpdManager.CreatePumpRecords(pump);
      }
      qpdManager.CloseDB();
    }
  }
}
