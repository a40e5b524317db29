/*
 * Wraps one NormsParameter for editing: name and unit pass through read-only, while Value reads
 * and writes the wrapped model directly, so an edit changes that model object itself.
 */
using Valbevel.RalraVia.Model;
using GalaSoft.MvvmLight;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsParameterViewModel : ViewModelBase
    {
        private NormsParameter _sourceParam;
        private int _layerId;

        /// <summary>
        /// layerId defaults to -1 when not given and is only stored and returned.
        /// </summary>
        public NormsParameterViewModel(NormsParameter sourceParam, int layerId = -1)
        {
            _sourceParam = sourceParam;
            _layerId = layerId;
        }

        public string Name
        {
            get
            {
                return _sourceParam.Name;
            }
        }

        public double Value
        {
            get
            {
                return _sourceParam.Value;
            }
            set
            {
                // Exact equality check: writing the same double skips both the write to the model
                // and the change notification.
                if (_sourceParam.Value == value)
                {
                    return;
                }
                _sourceParam.Value = value;
                RaisePropertyChanged(nameof(Value));
            }
        }

        public string NormUnit
        {
            get
            {
                return _sourceParam.NormUnit;
            }
        }

        public int LayerId
        {
            get
            {
                return _layerId;
            }
        }
    }
}
