/*
 * Revit external-event handler: the three public fields must be set before Revit calls Execute,
 * which applies ParamName of NormsElement to the active document for LayerId, doing nothing while
 * NormsElement is null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
    public class ParamChangedRequestEvent : IExternalEventHandler
    {
        public NormsElement NormsElement;
        public string ParamName;
        /// <summary>
        /// -1 is the value passed on when no layer was set.
        /// </summary>
        public int LayerId = -1;

        public void Execute(UIApplication app)
        {
            if (NormsElement != null) {
                UpdateElement(app.ActiveUIDocument.Document);
            }
        }

        public string GetName()
        {
            return "ParamChangeRequestEvent";
        }

        private void UpdateElement(Document revitDoc)
        {
            NormsElement.UpdateUserParam(ParamName, revitDoc, LayerId, true);
        }
    }
}
