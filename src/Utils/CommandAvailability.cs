/*
 * The availability class named on every button of the add-in: the host asks it whether a command
 * may run, and it answers from CommandAvailabilityLocker.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia.Utils
{
    public class CommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return !CommandAvailabilityLocker.IsLocked;
        }
    }
}
