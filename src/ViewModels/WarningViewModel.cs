using System.Collections.ObjectModel;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.ViewModels
{
    // View model for warning view.
    public class WarningViewModel
    {   
        // Warning name - first row in warning viewer.
        public string WarningName { get; set; }

        // Collection of elements where warning caused.
        public ObservableCollection<WarningElement> Elements { get; set; }   
    }
}
