/*
 * The host raises no event when the user changes the selection, so this watcher compares the
 * active document's selection with the last one it saw each time the host is idle, keeps the new
 * one in Selection and raises SelectionChanged when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Valbevel.RalraVia
{
    public class SelectionChangedWatcher
    {
        public SelectionChangedWatcher(UIControlledApplication application)
        {
            application.Idling += OnIdling;
        }

        public event EventHandler SelectionChanged;

        /// <summary>
        /// Ids selected in the active document when the selection last changed; null until then.
        /// </summary>
        public List<ElementId> Selection { get; private set; }

        private void OnIdling(object sender, IdlingEventArgs e)
        {
            UIDocument uidoc = (sender as UIApplication)?.ActiveUIDocument;
            if (uidoc == null)
                return;

            List<ElementId> selection = uidoc.Selection.GetElementIds().OrderBy(id => id.IntegerValue).ToList();
            if (Selection != null && Selection.SequenceEqual(selection))
                return;

            Selection = selection;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
