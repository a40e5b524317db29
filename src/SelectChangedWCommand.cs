/*
 * Assigns norms to elements added to the model and to elements whose norms need resetting, then
 * flags the document for re-export when the reset group's norms changed. The two groups are
 * collected separately before NormsSetter.SetNorms runs, so that idsWithNorms alone can be checked
 * afterwards with HaveChangedNorms. If a norm-setting run is already in progress, the command
 * returns Cancelled at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// External command that assigns norms to added elements and to elements whose norms need resetting.
    /// </summary>
    /// <seealso cref="T:Autodesk.Revit.UI.IExternalCommand"/>
    [Transaction(TransactionMode.Manual)]
    internal sealed class SelectChangedWCommand : IExternalCommand
    {
        /// <inheritdoc/>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            if (NormsSetter.IsRunProcModuleSetNorms())
            {
                return Result.Cancelled;
            }

            ResourceManager resManager = new ResourceManager(GetType());
            Result commandResult = Result.Succeeded;

            try
            {
                ICollection<ElementId> idsWithNorms = SelectionModel.SelectNeededToResetNormsElementIds(uiDoc);

                ICollection<ElementId> idsWithoutNorms = SelectionModel.SelectAddedElementIds(uiDoc);

                // Concat does not remove duplicates, so an id returned by both queries appears
                // twice. ToList gives a fresh list, which SetNorms may replace through ref.
                ICollection<ElementId> selection = idsWithNorms.Concat(idsWithoutNorms).ToList();

                Logger.Info("SelectChangedWCommand.Execute", $"Кол-во объектов в выборке: {selection.Count()}");
                commandResult = NormsSetter.SetNorms(uiDoc, ref selection, false);

                if (commandResult == Result.Succeeded)
                {
                    // Re-export is flagged only when SetNorms reported Succeeded and the reset
                    // group actually changed.
                    bool hasChanged = SelectionModel.HaveChangedNorms(doc, idsWithNorms);
                    if (hasChanged)
                    {
                        doc.SetNeedReExportFlag(true, true);
                    }
                }

                return commandResult;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("SelectChangedWCommand.Execute", ex);
                commandResult = Result.Failed;
            }
            finally
            {
                resManager.ReleaseAllResources();
            }

            // This is reached only through the catch block, since the try block returns directly.
            return commandResult;
        }
    }
}
