/*
 * Carries the choices of the export dialog: the norm export format, the estimate number and
 * whether to export only the selection, along with status flags about missing or erroneous norms
 * that the caller fills in. Only ExportSelected, SelectedNormsExportFormat and EstimateNo raise
 * change notifications; the five Have flags are plain properties, so a value set after the view
 * binds is not pushed to it.
 */
using Valbevel.RalraVia.Enumerations;
using GalaSoft.MvvmLight;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsExportModeWindowViewModel: ViewModelBase
    {
        private bool _exportSelected;

        public NormsExportModeWindowViewModel()
        {
        }

        private string _estimateNo = string.Empty;

        /// <summary>
        /// True for every format other than DxfBase; the format setter raises it so bindings follow
        /// each format change.
        /// </summary>
        public bool IsArpsNormsExportFormat
        {
            get { return SelectedNormsExportFormat != NormsExportFormat.DxfBase; }
        }

        public bool ExportSelected
        {
            get
            {
                return _exportSelected;
            }
            set
            {
                Set(ref _exportSelected, value);
            }
        }

        public bool HaveSelected { get; set; }
        public bool HaveWithoutNorms { get; set; }
        public bool HaveErrorNorms { get; set; }
        public bool HaveWithoutNormsInSelection { get; set; } = false;
        public bool HaveErrorNormsInSelection { get; set; } = false;

        private NormsExportFormat _normsExportFormat;
        public NormsExportFormat SelectedNormsExportFormat { get
            {
                return _normsExportFormat;
            }
            set
            {
                Set(ref _normsExportFormat, value);
                RaisePropertyChanged(nameof(IsArpsNormsExportFormat));
            } }

        public string EstimateNo
        {
            get { return _estimateNo; }
            set { Set(ref _estimateNo, value); }
        }
    }
}
