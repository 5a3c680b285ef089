/*
 * Gives static lookups of the current project's systems by discipline through one shared
 * MagiComUtils instance. The ventilation subtype methods fetch every ventilation system and keep
 * only those whose SystemTypeID matches supply, extract, outdoor or exhaust. Drainage, piping,
 * sprinkler and water return the lookup for their type unfiltered. Every method catches any
 * exception and returns a new empty list, so a caller cannot tell a failed lookup from a project
 * with no such systems.
 */
using System.Collections.Generic;
using System.Linq;
using BelviLix.Plugins.MagiCOM;

namespace BelviLix.Plugins.AutoCAD.ACAD
{
   public static class AutoCadSystemsService
   {
      /// <summary>
      /// Obtained once, when the class is first used, and shared by every method below.
      /// </summary>
      private static readonly MagiComUtils MagiCom = MagiComUtils.GetMagiComUtilsInstance();

      public static List<BelviLixProjectSystem> GetVentilationSystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Ventilation);
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetVentilationSupplySystems()
      {
         try
         {
            // If GetSystems throws, or returns null so that Where throws, the catch turns it into
            // an empty list.
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Ventilation).Where(sys => sys.SystemTypeID == MagiDefines.EWA_SystemType.SE_SYSTYPE_SUPPLY).ToList();
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetVentilationExtractSystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Ventilation).Where(sys => sys.SystemTypeID == MagiDefines.EWA_SystemType.SE_SYSTYPE_EXTRACT).ToList();
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetVentilationOutdoorSupplySystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Ventilation).Where(sys => sys.SystemTypeID == MagiDefines.EWA_SystemType.SE_SYSTYPE_OUTDOOR).ToList();
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetVentilationExhaustSystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Ventilation).Where(sys => sys.SystemTypeID == MagiDefines.EWA_SystemType.SE_SYSTYPE_EXHAUST).ToList();
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetDrainageSystems()
      {
         try
         {
            // ToList builds a new list, so the caller gets a copy rather than the list GetSystems
            // returned.
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Drainage).ToList();
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetPipingHeatingAndCoolingSystems()
      {
         try
         {
            // Heating and cooling both come from the single Piping type; no subtype filter is
            // applied.
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Piping);
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetSprinklerSystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Sprinkler);
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }

      public static List<BelviLixProjectSystem> GetWaterSystems()
      {
         try
         {
            return MagiCom.GetSystems(MagiComUtils.SystemTypeName.Water);
         }
         catch
         {
            return new List<BelviLixProjectSystem>();
         }
      }
   }
}
