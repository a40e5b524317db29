/*
 * Wraps one norm for display, turning its fields into label/value rows and offering a command that
 * opens its corrections in a modal window. The rows are built once in the constructor and nothing
 * here refreshes them, so a changed NormModel needs a new wrapper.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Valbevel.RalraVia.ViewModels
{
	public class NormViewModel : ViewModelBase
	{
	    public NormViewModel(NormModel norm)
	    {
		    UnderlyingNorm = norm;
            
		    ViewCorrectionsCommand = new RelayCommand(OnViewCorrectionsCommand);

		    NormProperties = new ObservableCollection<NormReadOnlyProperty>();
		    NormCorrections = new ObservableCollection<NormReadOnlyProperty>();
		    // For an ignored element both row lists stay empty.
		    if (!UnderlyingNorm.IsIgnoredElement)
		    {
			    NormProperties.Add(new NormReadOnlyProperty("Часть", UnderlyingNorm.NormType, null));
			    NormProperties.Add(new NormReadOnlyProperty("Формула", UnderlyingNorm.Formula, null));
			    // The volume is rounded to eight decimals and printed without trailing zeros, then
			    // followed by the unit. For example, 12.3456789012 becomes "12.3456789" and 2.5
			    // stays "2.5".
			    NormProperties.Add(new NormReadOnlyProperty("Объём работ",
				    Math.Round(UnderlyingNorm.Value, 8).ToString("0.########") + " " + UnderlyingNorm.NormUnit,
				    UnderlyingNorm.ErrorInfo));
			    if (UnderlyingNorm.HasCorrection)
			    {
				    NormCorrections.Add(new NormReadOnlyProperty("Поправка", UnderlyingNorm.CorrectionString, null));
			    }
			    if (UnderlyingNorm.HasResources)
			    {
				    foreach (var resource in UnderlyingNorm.Resources)
				    {
					    // A blank resource code falls back to the base code in the row label.
					    var code = string.IsNullOrWhiteSpace(resource.Code) ? resource.BaseCode : resource.Code;
					    // Resources that must be calculated show their computed FNorm, formatted
					    // like the volume; others show the stored norm text as is.
					    var resourceNorm = resource.MustHaveCalculatedValue
						    ? Math.Round(resource.FNorm, 8).ToString("0.########")
						    : resource.ResourceNorm;
					    NormProperties.Add(new NormReadOnlyProperty(code + " " + resource.Name,
						    resourceNorm + " " + resource.ResourceUnit,
						    resource.ErrorInfo));
				    }
			    }
		    }
	    }

		public ICommand ViewCorrectionsCommand { get; private set; }

        public NormModel UnderlyingNorm { get; private set; }
        public string FullName => UnderlyingNorm.Code + " " + UnderlyingNorm.Name;

        public ObservableCollection<NormReadOnlyProperty> NormProperties { get; private set; }
        public ObservableCollection<NormReadOnlyProperty> NormCorrections { get; private set; }

        /// <summary>
        /// Null-safe, unlike FullName and the constructor, which assume UnderlyingNorm is set.
        /// </summary>
        public bool HasCorrection => UnderlyingNorm?.HasCorrection ?? false;

        private void OnViewCorrectionsCommand()
        {
            var correctionWindowViewModel = new CorrectionWindowViewModel
            {
                NormName = UnderlyingNorm.Name,
                Corrections = new ObservableCollection<NormCorrection>(UnderlyingNorm.Corrections)
            };
            var correctionWindow = new CorrectionWindow(correctionWindowViewModel);
            // ShowDialog blocks until the corrections window closes.
            correctionWindow.ShowDialog();
        }
    }
}
