/*
 * Builds the list of warning groups for a warning window, where each group is a titled list of
 * model elements. The constructor does all the work. It asks SelectionModel for element ids and,
 * depending on isReexport, sorts them into one of two sets: changes that need norms exported
 * again, or changes that need norms added or updated. Each non-empty group becomes a
 * WarningViewModel whose name carries its element count, and Title is set to match the chosen
 * mode. The id queries are lazy LINQ, so each Count() and each Select re-runs the filters and
 * their GetElement lookups.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Valbevel.RalraVia.ViewModels
{
    public class WarningWindowViewModel : ViewModelBase
    {
        public WarningWindowViewModel(Document revitDoc, bool isReexport)
        {
            Warnings = new ObservableCollection<WarningViewModel>();
            // Ids needing a norms reset are computed in both modes. The export mode leaves them
            // out of its groups, and the other mode sorts them by problem.
            var neededToReset = SelectionModel.GetNeededToResetNormsElementIds(revitDoc);
            if (isReexport)
            {
                Title = "Изменения, которые требуют повторной выгрузки сметных норм в сметную программу:";
                // Except also drops repeated ids, so each changed element lands in at most one of
                // the export groups below.
                var withNormsChanged = SelectionModel.GetChangedElementIds(revitDoc).Except(neededToReset);

                // The changed elements are split three ways. Elements not yet exported form one
                // group, exported ones that no longer have norms form another, and whatever
                // remains counts as changed norms.
                var withNotExportedNormsIds =
                    withNormsChanged.Where(
                        id => !revitDoc.GetElement(id).GetNormsElement().IsExported);
                var withNoMoreNormsIds =
                    withNormsChanged.Where(
                        id =>
                        {
                            var element = revitDoc.GetElement(id).GetNormsElement();
                            return element.IsExported && !element.HasNorms;
                        });
                var withChangedNormsIds =
                    withNormsChanged.Except(withNotExportedNormsIds).Except(withNoMoreNormsIds);

                if (withNotExportedNormsIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            withNotExportedNormsIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Добавлены элементы со сметными нормами ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }

                if (withNoMoreNormsIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            withNoMoreNormsIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Удалены сметные нормы ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }

                if (withChangedNormsIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            withChangedNormsIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Изменились элементы со сметными нормами ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }
                else if (Warnings.Count == 0)
                {
                    // With no other group listed, the re-export is due to deleted elements.
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Элементы со сметными нормами были удалены",
                        Elements = new ObservableCollection<WarningElement>()
                    };
                    Warnings.Add(warning);
                }
            }
            else
            {
                Title = "Изменения, которые требуют добавления или обновления сметных норм:";
                // These three filters are independent, so one element can appear in several
                // groups, for example one with invalid norms that also has changed parameters.
                var missingNormsElementIds =
                    neededToReset.Where(id => !revitDoc.GetElement(id).GetNormsElement().HasNorms);
                var invalidNormsElementIds =
                    neededToReset.Where(id => revitDoc.GetElement(id).GetNormsElement().HaveInvalidNorms);
                var changedParamsElementIds =
                    neededToReset.Where(id => revitDoc.GetElement(id).GetNormsElement().HaveChangedParams);
                // Added elements come from a separate query, not from the reset list. Their Count
                // is a property, so this list is not re-filtered like the lazy queries above.
                var addedElementIds = SelectionModel.GetAddedElementIds(revitDoc);

                if (missingNormsElementIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            missingNormsElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Сметные нормы отсутствуют или удалены ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }

                if (invalidNormsElementIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            invalidNormsElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Сметные нормы не могут быть рассчитаны ({elems.Count})",
                        Elements = elems
                    };
                    
                    Warnings.Add(warning);
                }

                if (changedParamsElementIds.Count() > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            changedParamsElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Изменены параметры ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }

                if (addedElementIds.Count > 0)
                {
                    var elems =
                        new ObservableCollection<WarningElement>(
                            addedElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Добавлены элементы ({elems.Count})",
                        Elements = elems
                    };
                    Warnings.Add(warning);
                }
            }
        }

        /// <summary>
        /// Filled only in the constructor; the window binds to it and to Title.
        /// </summary>
        public ObservableCollection<WarningViewModel> Warnings { get; set; }
        public string Title { get; private set; }
    }
}
