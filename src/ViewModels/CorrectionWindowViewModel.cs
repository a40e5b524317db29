/*
 * Exposes a standard's name and its correction list as state that a dialog can bind to.
 */
using Valbevel.RalraVia.Model;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;

namespace Valbevel.RalraVia.ViewModels {
    public class CorrectionWindowViewModel : ViewModelBase {
        public string NormName { get; set; }
        /// <summary>
        /// Replacing this collection raises no change notification.
        /// </summary>
        public ObservableCollection<NormCorrection> Corrections { get; set; }

        public CorrectionWindowViewModel() {
        }
    }
}
