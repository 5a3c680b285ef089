using Autodesk.AutoCAD.ApplicationServices.Core;
using CommonUtils;
using BelviLix.Plugins.Application;
using BelviLix.Plugins.Models;

#if V2017
using Autodesk.AutoCAD.Windows.Data;
#else
using Autodesk.AutoCAD.GraphicsInterface;
#endif

namespace BelviLix.Plugins.AutoCAD.ACAD
{
   public static class AutoCadCommandLine
   {
      public static void MagiInsProd(string databaseFile, string productClass, string productDatabaseId)
      {
         var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
         doc.Editor.Command("-MAGIINSPROD", databaseFile, productClass, productDatabaseId);
      }
   }
}
