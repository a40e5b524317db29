/*
 * Holds a single static on/off flag, initially off, that Lock sets, UnLock clears and IsLocked
 * reports; because it is static, one value is shared by every caller in the add-in's AppDomain.
 */
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// A class for setting command availability properties for ribbon controls. 
    /// The setting is thread global. After wrong normative files were installed, Sametrix 
    /// commands must be locked, to prevent errorneous update of norms.schema in elements.
    /// </summary>
    public static class CommandAvailabilityLocker
    {
        private static bool _isLocked = false;

        public static bool IsLocked
        {
            get { return _isLocked; }
        }

        public static void Lock()
        {
            _isLocked = true;
        }

        public static void UnLock()
        {
            _isLocked = false;
        }
    }
}
