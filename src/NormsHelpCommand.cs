/*
 * Opens the add-in's compiled help file at a fixed topic by starting the Windows HTML Help viewer.
 * Any exception from that is logged and reported to Revit as Failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Help;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class NormsHelpCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        RunHelp();
      }
      catch (Exception ex)
      {
        Logger.ErrorException(nameof(NormsHelpCommand) + "." + nameof(IExternalCommand.Execute), ex);
        return Result.Failed;
      }
      finally
      {
        resources.ReleaseAllResources();
      }
      return Result.Succeeded;
    }

   

    private void RunHelp()
    {

      string server_path = RegistryTools.GetServerPathFromRegistry();
      // With no registered path, the command shows nothing and still returns Succeeded.
      if (string.IsNullOrEmpty(server_path))
      {
           
        return;
      }

      string path = Path.Combine(Path.GetDirectoryName(server_path),"bsm.chm");

      string windowsDir = Environment.GetEnvironmentVariable("SYSTEMROOT");
      Process process=null;
      try
      {
        process = new Process();
        process.StartInfo.FileName = Path.Combine(windowsDir, "hh.exe");
        // With -mapid, hh.exe opens the topic whose map id is Topics.Hlp_PlaginRevit in the
        // bsm.chm file next to the registered path.
        process.StartInfo.Arguments = "-mapid "+Topics.Hlp_PlaginRevit+" \"" + path + "\"";
        process.Start();
      }
      finally
      {
        // Close frees only the Process object's resources; the started help window keeps running.
        process?.Close();
      }
      return;

    }
  }
}
