/*
 * Holds what is shown for one element: its norm view models, its parameter view models and a text
 * description, plus three Have flags a view can bind to for showing or hiding each part. Each
 * setter replaces the whole value and raises the matching Have flag, so the flags follow
 * replacement of a collection, not items added to or removed from it in place. Reset puts the
 * object into its empty state, with empty collections and an empty string, and the parameterless
 * constructor uses it.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsProxyViewModel : ViewModelBase
    {
        private ObservableCollection<NormViewModel> _norms;
        private ObservableCollection<NormsParameterViewModel> _params;
        private string _elementInfo;

        public NormsProxyViewModel()
        {
            Reset();
        }

        /// <summary>
        /// Takes the collections as given, so passing null for either one leaves its Have flag
        /// false.
        /// </summary>
        public NormsProxyViewModel(ObservableCollection<NormViewModel> norms,
                                  ObservableCollection<NormsParameterViewModel> parameters,
                                  string elementInfo = null)
        {
            Norms = norms;
            Params = parameters;
            ElementInfo = elementInfo;
        }

        public ObservableCollection<NormViewModel> Norms
        {
            get { return _norms; }
            private set
            {
                Set(ref _norms, value);
                RaisePropertyChanged(nameof(HaveNorms));
            }
        }

        public ObservableCollection<NormsParameterViewModel> Params
        {
            get { return _params; }
            private set
            {
                Set(ref _params, value);
                RaisePropertyChanged(nameof(HaveParams));
            }
        }

        public string ElementInfo
        {
            get { return _elementInfo; }
            set
            {
                Set(ref _elementInfo, value);
                RaisePropertyChanged(nameof(HaveElementInfo));
            }
        }

        public bool HaveNorms
        {
            get
            {
                return ( _norms != null && _norms.Count > 0);
            }
        }

        public bool HaveParams
        {
            get
            {
                return ( _params != null && _params.Count > 0);
            }
        }

        public bool HaveElementInfo
        {
            get
            {
                return (!string.IsNullOrWhiteSpace(_elementInfo));
            }
        }

        public void Reset()
        {
            Norms = new ObservableCollection<NormViewModel>();
            Params = new ObservableCollection<NormsParameterViewModel>();
            ElementInfo = string.Empty;
        }

    }
}
