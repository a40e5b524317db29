/*
 * External event handler that posts the Revit command found under a fixed custom ribbon control
 * id. Revit runs that command after the current API call returns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia
{
	public class NormsChangeRequestEvent : IExternalEventHandler
	{
		public void Execute(UIApplication app)
		{
            RevitCommandId commandId = RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%Сметная информация%Сметные нормы%NormsSetCommand");
            app.PostCommand(commandId);
		}
       
        public string GetName()
		{
            return "NormsChangeRequestEvent";
		}
	}
}
