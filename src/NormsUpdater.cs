/*
 * Dynamic model updater that keeps norms data on elements in step with model edits. Revit calls
 * Execute inside the triggering transaction, and Execute handles added, deleted, then modified ids
 * unless Suspend has set IsSuspended. Added physical elements get a norms entity: a new one when
 * they have none, or a rebound copy when they already carry one. Deletions, additions carrying
 * norms and modified elements reporting IsChanged all call SetNeedReExportFlag(false, true).
 * Modified elements are extended with norm-carrying parent family instances before their norms are
 * recalculated and written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Класс апдейтера, осуществляющего слежение за добавлением, удалением и изменением элементов документа
    /// Задачи: 
    /// если добавляется в документ элемент - добавить объект сметы
    /// если удаляется элемент - отметить необходимость повторного экспорта
    /// если изменяется элемент - имеет ли принадлежность к смете - пересчитать данные э-та
    /// </summary>
    public class NormsUpdater : IUpdater
    {
        public NormsUpdater(AddInId id)
        {
            _appId = id;
            // A fixed GUID combined with the add-in id forms the id used for registration,
            // triggers and unregistration. The fields are static, so the last constructed instance
            // sets them.
            _updaterId = new UpdaterId(_appId, new Guid("C4C8E1F1-72D7-48EF-B3DC-C1CF7024BDF3"));
        }

        /// <summary>
        /// While this is true, Execute returns without touching any element. Suspend and Resume
        /// only flip this flag.
        /// </summary>
        public bool IsSuspended { get; private set; }

        public void Suspend()
        {
            IsSuspended = true;
        }

        public void Resume()
        {
            IsSuspended = false;

        }

        /// <summary>
        /// Метод, в котором описываем действия, выполняемые при любом изменении документа
        /// </summary>
        public void Execute(UpdaterData data)
        {
            if (IsSuspended)
                return;

            var document = data.GetDocument();

            // Entities written here become part of the same transaction as the edit that triggered
            // the updater.
            ProcessAddedElements(data.GetAddedElementIds(), document);
            ProcessRemovedElements(data.GetDeletedElementIds(), document);
            ProcessModifiedElements(data.GetModifiedElementIds(), document);
        }

        /// <summary>
        /// Метод для обработки измененных в документе элеменнто
        /// </summary>
        /// <param name="elementIds">Коллекция Ид измененных элементов</param>
        /// <param name="revitDoc"></param>
        public static void ProcessModifiedElements(ICollection<ElementId> elementIds, Document revitDoc)
        {
            // For each modified nested family instance, the walk goes up the SuperComponent chain
            // and adds parents that carry norms and are not already in the ids. For example, with
            // C nested in B nested in A and only C modified, where B and A have norms, the list
            // becomes C, B, A. A parent without norms is skipped, but the walk continues past it.
            var allModifiedElements = elementIds.Select(id => revitDoc.GetElement(id)).ToList();
            foreach (var el in allModifiedElements.Where(e => (e as FamilyInstance)?.SuperComponent != null).ToList())
            {
                var superComponent = (el as FamilyInstance)?.SuperComponent as FamilyInstance;
                while (superComponent != null)
                {
                    if (superComponent.GetNormsElement() != null
                        && !elementIds.Contains(superComponent.Id))
                        allModifiedElements.Add(superComponent);
                    superComponent = superComponent.SuperComponent as FamilyInstance;
                }
            }
            // The re-export flag is set only when some processed element reports IsChanged.
            if (UpdateElements(allModifiedElements, revitDoc))
                revitDoc.SetNeedReExportFlag(false, true);
        }

        /// <summary>
        /// Метод для обработки добавленных в документ элементов
        /// </summary>
        public static void ProcessAddedElements(ICollection<ElementId> elementIds,  Document revitDoc)
        {
            // An empty set returns before any filtering.
            if (elementIds.Count == 0)
                return;

            //Первая задача - отфильтровать только физические элементы
            var filteredElements = SelectionModel.FilterPhysicalElements(revitDoc, elementIds);
            
            foreach (var element in filteredElements)
            {
                NormsElement normElement = element.GetNormsElement(); // возможно он добавлен из буфера!

                // An existing entity means the element arrived with norms data, such as a copy.
                if (normElement != null)
                {
                    // Ignored norms are left untouched and do not set the flag.
                    if (normElement.IsIgnored)
                        continue;

                    //исключительный случай - копия нормы не исключается из сметы
                    //если для оригинала запрещен пересчет. Необходимо переписать норму копии
                    //ниже блок назначения параметров
                    if (normElement.IsExported)
                    {
                        normElement.IsExported = false;
                        normElement.IsChanged = true;
                    }


                    // Rebinds the copied norms to the new element's UniqueId before the entity is
                    // written back.
                    normElement.ParentElementId = element.UniqueId;
                    //назначение параметров
                    element.SetEntity(normElement.CreateExtensibleStorage());

                    revitDoc.SetNeedReExportFlag(false, true);
                }
                else
                {
                    //создать объект сметы для элемента
                    normElement = new NormsElement(true);
                    element.SetEntity(normElement.CreateExtensibleStorage());
                }
            }
        }

        /// <summary>
        /// Метод для обработки удаленных из документа элементов
        /// </summary>
        public static void ProcessRemovedElements(ICollection<ElementId> elementIds, Document revitDoc)
        {
            // Any deletion sets the flag, whether or not the deleted element had norms.
            if (elementIds.Count > 0)
                revitDoc.SetNeedReExportFlag(false, true);
        }

        /// <summary>
        /// Метод для обновления элементов из списка элементов
        /// </summary>
        /// <param name="elements">коллекция элементов</param>
        /// <param name="revitDoc">текущий активный документ</param>
        /// <returns>true если вносились изменения, false если не вносились</returns>
        private static bool UpdateElements(List<Element> elements, Document revitDoc)
        {
            bool isChanged = false;

            if (elements == null || revitDoc == null)
                return isChanged;
            
            // Подбираем норму для объекта, которая была обновлена, проверяя, является ли данный элемент сметным

            foreach (var element in elements)
            {
                //получение информации по элементу из схемы
                var entity = element.GetEntity(NormsElement.GetOrCreateSchema());
                // Elements without a valid norms entity are skipped.
                if (entity == null || !entity.IsValid()) continue;

                //создание объекта сметы по схеме
                var normsElement = new NormsElement(entity);

                //обновление параметров сметной карточки
                if (normsElement.UpdateNormsValues(revitDoc))
                {
                    normsElement.UpdateExtensibleStorage(entity);
                    element.SetEntity(entity);
                }
                //обновление параметров числа
                if (!normsElement.IsUpdated)
                {
                    normsElement.IsUpdated = true;
                    normsElement.UpdateExtensibleStorage(entity);
                    element.SetEntity(entity);
                }

                // The result is true when any element's IsChanged is set, including a flag already
                // stored before this call.
                if (normsElement.IsChanged)
                {
                    isChanged = true;
                }
            }

            return isChanged;
        }

        public UpdaterId GetUpdaterId() => _updaterId;

        public string GetUpdaterName() => "NormsUpdater";

        public string GetAdditionalInformation() => "N/A";

        public ChangePriority GetChangePriority() => ChangePriority.MEPFixtures;

        
        private static AddInId _appId;
        private static UpdaterId _updaterId;
    }
}
