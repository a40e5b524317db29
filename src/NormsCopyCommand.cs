/*
 * Copies cost-estimate norm data from one source element onto other elements with the same
 * category, family and type, then recalculates the copied values. Execute checks that the model
 * has elements with norms and takes the source from the current selection or from an interactive
 * pick. It then asks for a copy mode: the auto modes gather matches with GetSameElements, and the
 * manual mode loops over user picks. Both paths clear each target's norms and copy recursively
 * through nested sub-components in one transaction, flagging the document for re-export if it has
 * an export date. After that commit, UpdateElements recalculates the values in a second
 * transaction, deepest sub-components first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

using System.Windows;

using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Utils;


namespace Valbevel.RalraVia
{
    /// <summary>
    /// Команда копирования норм
    /// </summary>
    [TransactionAttribute( Autodesk.Revit.Attributes.TransactionMode.Manual )]
    sealed class NormsCopyCommand : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when no element has norms or the source pick is abandoned. When
        /// several elements are already selected, only the first id is used as the source. Closing
        /// the mode dialog without confirming returns Succeeded with nothing changed.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute( ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements )
        {
            UIApplication uiApp = commandData?.Application;

            UIDocument ui_doc = uiApp?.ActiveUIDocument;

            if ( !SelectionModel.HaveElementsNorms( ui_doc?.Document, false ) )
            {
                MessageBox.Show( "В модели отсутствуют элементы с привязанными сметными нормами", "Копировать сметные нормы", MessageBoxButton.OK, MessageBoxImage.Information );
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            // Получение выбранных элементов
            var selectedIds = ui_doc.Selection.GetElementIds( );

            // Если выбранных элементов нет - показываем предложение выбрать их. A first selected
            // element without norms is no source either, so the user picks one the same way.
            if ( selectedIds.Count == 0 || !SelectionModel.HaveElementsNorms( ui_doc.Document, new List<Autodesk.Revit.DB.ElementId> { selectedIds.First( ) }, false ) )
            {
                // On a null id the pick's own result, Cancelled or Failed, becomes the command
                // result. Otherwise the picked element replaces the selection, so
                // selectedIds.First() below is that element.
                var selectRes = SelectElementWithNorms( ui_doc, out Autodesk.Revit.UI.Result result );
                if ( selectRes == null )
                    return result;

                selectedIds.Clear( );
                selectedIds.Add( selectRes );
                ui_doc.Selection.SetElementIds( selectedIds );
            }

            // Lock and UnLock bracket only the modal mode dialog, so the lock is released before
            // any copying or target picking starts.
            CommandAvailabilityLocker.Lock( );
            var modeDialog = new CopyModeWindow( );
            var dialogResult = modeDialog.ShowDialog( );
            CommandAvailabilityLocker.UnLock( );
            if ( dialogResult == true )
            {
                // AutoSelectNoNorms passes onlyWithoutNorms as true (the default), AutoSelectAll
                // passes false, and any other mode falls through to manual picking.
                if ( modeDialog.SelectedCopyMode == CopyMode.AutoSelectNoNorms )
                    return CopyNormsAuto( selectedIds.First( ), ui_doc );

                if ( modeDialog.SelectedCopyMode == CopyMode.AutoSelectAll )
                    return CopyNormsAuto( selectedIds.First( ), ui_doc, false );

                return CopyNormsManual( selectedIds.First( ), ui_doc );
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Выбор элемента в модели для которого необходим будет подбор элементов для копирования норм
        /// </summary>
        /// <param name="ui_doc">Активный ui-документ проекта</param>
        /// <param name="result">Результат выбора элементов</param>
        Autodesk.Revit.DB.ElementId SelectElementWithNorms( UIDocument ui_doc, out Autodesk.Revit.UI.Result result )
        {
            // Stays null unless the pick yields a valid element id, which is why Execute tests the
            // returned id for null.
            Autodesk.Revit.DB.ElementId selectedId = null;

            try
            {
                // PickObject blocks until the user clicks an element accepted by
                // HaveNormsSelectionFilter or presses Escape. Escape surfaces as
                // OperationCanceledException and maps to Cancelled, while any other exception is
                // logged and maps to Failed.
                Autodesk.Revit.DB.Reference selectRefs = ui_doc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new SelectionFilters.HaveNormsSelectionFilter( ),
                    $"Выберите исходный элемент для копирования сметных норм." );

                if ( selectRefs != null && selectRefs.ElementId != Autodesk.Revit.DB.ElementId.InvalidElementId )
                {
                    selectedId = selectRefs.ElementId;
                    result = Autodesk.Revit.UI.Result.Succeeded;
                }
                else
                    result = Autodesk.Revit.UI.Result.Cancelled;
            }
            catch ( Autodesk.Revit.Exceptions.OperationCanceledException )
            {
                Logger.Debug( "Пользователь отменил выбор элемента для копирования норм." );
                result = Autodesk.Revit.UI.Result.Cancelled;
            }
            catch ( Exception ex )
            {
                Logger.ErrorException( "NormsCopyCommand.SelectElementWithNorms", ex );
                result = Autodesk.Revit.UI.Result.Failed;
            }

            return selectedId;
        }

        /// <summary>
        /// Автоматическое копирование норм
        /// </summary>
        /// <param name="sourceElementId">ID исходного элемента из которого будут копироваться нормы</param>
        /// <param name="ui_doc">Активный документ ui-проекта</param>
        /// <param name="onlyWithoutNorms">Флаг означает что нужно выполнить подбор только элементов без норм</param>
        Autodesk.Revit.UI.Result CopyNormsAuto( Autodesk.Revit.DB.ElementId sourceElementId, UIDocument ui_doc, bool onlyWithoutNorms = true )
        {
            // Returns Cancelled with a message when no match is found. Otherwise each match first
            // has its existing norms removed and then receives the source's norms, including its
            // nested sub-components.
            Autodesk.Revit.DB.Document revitDoc = ui_doc.Document;

            Autodesk.Revit.DB.Element sourceElement = revitDoc.GetElement( sourceElementId );

            var elementsToSearch = GetSameElements( sourceElement, revitDoc, onlyWithoutNorms );

            if ( elementsToSearch.Count( ) == 0 )
            {
                MessageBox.Show( "Элементов аналогичных выбранному не найдено!", "Копировать сметные нормы", MessageBoxButton.OK, MessageBoxImage.Information );
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            using ( Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction( revitDoc, "tCopyNorms" ) )
            {
                transaction.Start( );

                foreach ( Autodesk.Revit.DB.Element targetElement in elementsToSearch )
                {
                    targetElement.RemoveNorms( );

                    CopyNormsToElementRecursive( sourceElement, targetElement );
                }

                if ( elementsToSearch.Count( ) > 0 )
                {
                    // The re-export flag is changed only when the document already has a recorded
                    // export date.
                    if ( revitDoc.GetLastExportDate( ) != null )
                        revitDoc.SetNeedReExportFlag( false, true );
                }

                transaction.Commit( );
            }

            // После выполнения заданий необходимо пересчитать значения норм в модели. Для этого перебираем модифицированные элементы, ищем подэлементы 
            // с нормами и вызываем для них метод пересчета
            UpdateElements( elementsToSearch, revitDoc );
            // The reported number comes from enumerating the GetSameElements query again, after
            // the copy transaction has committed.
            MessageBox.Show( $"Сметные нормы успешно скопированы в {elementsToSearch.Count( )} элементов", "Копировать сметные нормы", MessageBoxButton.OK, MessageBoxImage.Information );
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Находит в модели все одинаковые элементы выбранному
        /// </summary>
        /// <param name="sourceElement">Образец элемента для поиска в модели</param>
        /// <param name="revitDoc">Документ проекта</param>
        IEnumerable<Autodesk.Revit.DB.Element> GetSameElements( Autodesk.Revit.DB.Element sourceElement, Autodesk.Revit.DB.Document revitDoc, bool onlyWithoutNorms )
        {
            // Both candidate sources are called with false. The norms-based pool is returned as
            // ids and is mapped to elements here, while the physical-element pool already yields
            // elements.
            IEnumerable<Autodesk.Revit.DB.Element> elementsToSearch = onlyWithoutNorms ?
                SelectionModel.GetElementsNorms( revitDoc, false ).Select( id => revitDoc.GetElement( id ) ) :
                SelectionModel.SelectAllPhysicalElements( revitDoc, false );

            Autodesk.Revit.DB.ElementId sourceId = sourceElement.Id;
            // The source's Category is dereferenced directly, so the source element must have a
            // category.
            string categoryName = sourceElement.Category.FullName( );
            string familyName = sourceElement.GetFamilyName( );
            string typeName = sourceElement.GetTypeName( );

            // A candidate matches only when it is not the source and all three of its names equal
            // the source's as plain strings. For example, a source of category X, family F and
            // type T matches only other elements whose names are exactly X, F and T.
            return elementsToSearch.Where( elem => elem.Id != sourceId &&
                                            elem.Category.FullName( ) == categoryName &&
                                            elem.GetFamilyName( ) == familyName &&
                                            elem.GetTypeName( ) == typeName );
        }

        /// <summary>
        /// Метод ручного копирования норм 
        /// </summary>
        Autodesk.Revit.UI.Result CopyNormsManual( Autodesk.Revit.DB.ElementId sourceElementId, UIDocument ui_doc )
        {
            // All picks happen inside one open transaction, so every copy made during the loop is
            // committed together when picking ends. Recalculation follows in UpdateElements.
            Autodesk.Revit.DB.Document revitDoc = ui_doc.Document;
            Autodesk.Revit.DB.Element sourceElement = revitDoc.GetElement( sourceElementId );

            // The filter is built from the source element and limits which elements can be picked
            // as targets.
            var selectFilter = new SelectionFilters.SameElementTypeSelectionFilter( sourceElement );
            var modifiedElements = new List<Autodesk.Revit.DB.Element>( );

            Autodesk.Revit.UI.Result copyResult = Autodesk.Revit.UI.Result.Cancelled;

            using ( Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction( revitDoc, "tCopyNorms" ) )
            {
                trans.Start( );

                // Starts empty and becomes a success note after the first copy. It is prefixed to
                // the next pick prompt and, when non-empty, shows that at least one target was
                // modified.
                string prmtPrefix = string.Empty;

                do
                {
                    // copyResult is passed by ref and overwritten by every pick. Succeeded
                    // continues the loop, while Cancelled (Escape) and Failed both reach the break
                    // below.
                    Autodesk.Revit.DB.ElementId targetElementId = SelectElementToCopy( ui_doc, selectFilter, prmtPrefix, ref copyResult );
                    // Если закончился выбор - выходим из цикла
                    if ( copyResult != Autodesk.Revit.UI.Result.Succeeded )
                        break;

                    var targetElement = revitDoc.GetElement( targetElementId );

                    targetElement.RemoveNorms( );

                    CopyNormsToElementRecursive( sourceElement, targetElement );
                    prmtPrefix = $"Норма успешно скопирована в целевой элемент.";

                    // Targets are collected for recalculation after commit. Picking the same
                    // element twice copies into it twice and adds it to the list twice.
                    modifiedElements.Add( targetElement );
                }
                while ( copyResult != Autodesk.Revit.UI.Result.Cancelled );

                if ( !string.IsNullOrEmpty( prmtPrefix ) )
                {
                    if ( revitDoc.GetLastExportDate( ) != null )
                        revitDoc.SetNeedReExportFlag( false, true );
                }

                trans.Commit( );
            }

            // После выполнения заданий необходимо пересчитать значения норм в модели. Для этого перебираем модифицированные элементы, ищем подэлементы 
            // с нормами и вызываем для них метод пересчета
            UpdateElements( modifiedElements, revitDoc );

            // Ending the picks with Escape counts as success. A Failed pick is returned as Failed,
            // but only after the copies made so far have been committed and recalculated.
            if ( copyResult == Autodesk.Revit.UI.Result.Cancelled )
                return Autodesk.Revit.UI.Result.Succeeded;
            else
                return copyResult;
        }

        /// <summary>
        /// Интерактивный выбор целевого элемента
        /// </summary>
        /// <param name="ui_doc">Документ ui-проекта</param>
        /// <param name="selectionFilter">Фильтр того какие элементы могут быть выбраны</param>
        /// <param name="prmtPrefix">Префикс подсказки в панели выбора</param>
        /// <param name="result">Результат выбора(если отказались от выбора - вернет отмену выбора, если произошла ошибка - вернет ошибку)</param>
        Autodesk.Revit.DB.ElementId SelectElementToCopy( UIDocument ui_doc, Autodesk.Revit.UI.Selection.ISelectionFilter selectionFilter, string prmtPrefix, ref Autodesk.Revit.UI.Result result )
        {
            // Behaves like SelectElementWithNorms, with the caller's filter and prompt prefix. A
            // user cancel is not logged here, since Escape is the normal way to end the manual
            // loop.
            Autodesk.Revit.DB.ElementId selectedId = null;

            try
            {
                Autodesk.Revit.DB.Reference selectRefs = ui_doc.Selection.PickObject(
                    Autodesk.Revit.UI.Selection.ObjectType.Element,
                    selectionFilter,
                    $"{prmtPrefix} Выберите целевой элемент для копирования сметных норм." );

                if ( selectRefs != null && selectRefs.ElementId != Autodesk.Revit.DB.ElementId.InvalidElementId )
                {
                    selectedId = selectRefs.ElementId;
                    result = Autodesk.Revit.UI.Result.Succeeded;
                }
                else
                    result = Autodesk.Revit.UI.Result.Cancelled;
            }
            catch ( Autodesk.Revit.Exceptions.OperationCanceledException )
            {
                result = Autodesk.Revit.UI.Result.Cancelled;
            }
            catch ( Exception ex )
            {
                Logger.ErrorException( "NormsCopyCommand.SelectElementToCopy", ex );
                result = Autodesk.Revit.UI.Result.Failed;
            }

            return selectedId;
        }

        /// <summary>
        /// Копирование сметных норм с рекурсивным обходом вложенных элементов
        /// </summary>
        /// <param name="sourceElement">Исходный элемент из которого копируем</param>
        /// <param name="targetElement">Элемент в который копируем</param>
        void CopyNormsToElementRecursive( Autodesk.Revit.DB.Element sourceElement, Autodesk.Revit.DB.Element targetElement )
        {
            // Copies the element's own norms first, then walks sub-components pairwise by index,
            // so source and target are expected to list their sub-components in the same order.
            // Sub-components past the shorter list, or of a target that is no family instance, are
            // left out. For example, source subs [A, B] and target subs [A2, B2] give A→A2 and
            // B→B2, each recursing further.
            if ( sourceElement == null || targetElement == null )
                return;

            CopyNormsToElement( sourceElement, targetElement );

            var sourceFI = sourceElement as Autodesk.Revit.DB.FamilyInstance;
            if ( sourceFI != null && sourceFI.GetSubComponentIds( ).Count > 0 )
            {
                var revitDoc = sourceFI.Document;
                var subElements = sourceFI.GetSubComponentIds( ).Select( id => revitDoc.GetElement( id ) ).ToList( );
                var targetElements = ( targetElement as Autodesk.Revit.DB.FamilyInstance )?.GetSubComponentIds( ).Select( id => revitDoc.GetElement( id ) ).ToList( );

                for ( int i = 0; i < subElements.Count( ) && i < ( targetElements?.Count ?? 0 ); i++ )
                    CopyNormsToElementRecursive( subElements[ i ], targetElements[ i ] );
            }
        }

        /// <summary>
        /// Метод копирования норм из элемента в целевой элемент
        /// </summary>
        /// <param name="sourceElement">Исходный элемент из которого копируем</param>
        /// <param name="targetElement">Элемент в который копируем</param>
        void CopyNormsToElement( Autodesk.Revit.DB.Element sourceElement, Autodesk.Revit.DB.Element targetElement )
        {
            // Returns without change when the source has no norms object, so the target stays
            // without norms after RemoveNorms.
            if ( sourceElement == null || targetElement == null )
                return;

            NormsElement sourceNormsElement = sourceElement.GetNormsElement( );
            if ( sourceNormsElement == null )
                return;

            // An exported source's norms are written to the target as unexported and changed. An
            // unexported source keeps its IsChanged value as it is.
            if ( sourceNormsElement.IsExported )
            {
                sourceNormsElement.IsExported = false;
                sourceNormsElement.IsChanged = true;
            }

            // The norms object read from the source is re-pointed to the target's UniqueId and
            // then serialized into extensible storage on the target. The source element's stored
            // entity is not rewritten here.
            sourceNormsElement.ParentElementId = targetElement.UniqueId;
            targetElement.SetEntity( sourceNormsElement.CreateExtensibleStorage( ) );

            // Копируем классификаторный параметр
            CopyClassificatorParam( sourceElement, targetElement );
        }

        /// <summary>
        /// Копирует значение классификаторного параметра(если задан)
        /// </summary>
        void CopyClassificatorParam( Autodesk.Revit.DB.Element sourceElement, Autodesk.Revit.DB.Element targetElement )
        {
            // The classifier parameter is identified by a GUID string read from the document, and
            // an empty string means nothing is copied. The value is read as a string and set only
            // if the target has the parameter. Any exception, such as a GUID string in the wrong
            // format, is caught so the norm copy already made still stands.
            try
            {
                var classifParams = sourceElement.Document.GetClassificatorParams( );
                if ( !string.IsNullOrEmpty( classifParams.ParameterGuid ) )
                {
                    Guid paramGuid = new Guid( classifParams.ParameterGuid );

                    var sourceParam = sourceElement.get_Parameter( paramGuid );
                    if ( sourceParam != null )
                    {
                        var value = sourceParam.AsString( );
                        targetElement.get_Parameter( paramGuid )?.Set( value );
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Обновляет нормативные данные в элементах и подэлементах переданной коллекции
        /// </summary>
        /// <param name="elementsToUpdate">Коллекция элементов где требуется пересчитать нормативные данные</param>
        /// <param name="revitDoc">Документ Revit</param>
        void UpdateElements( IEnumerable<Autodesk.Revit.DB.Element> elementsToUpdate, Autodesk.Revit.DB.Document revitDoc )
        {
            // Runs in its own transaction after the copy transaction has committed. Norms marked
            // IsIgnored are skipped, and an entity is rewritten only when UpdateNormsValues
            // returns true.
            using ( Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction( revitDoc, "tUpdateNorms" ) )
            {
                trans.Start( );

                foreach ( Autodesk.Revit.DB.Element element in elementsToUpdate )
                {
                    var subElements = GetSubElementsWithNorms( element, revitDoc );
                    // чтобы нормы обновлялись корректно следует переориентировать список элементов таким образом, чтобы обновление начиналось
                    // с первого вложенного элемента. Т.е. порядок будет таким [1,2,3] -> [3,2,1]
                    subElements.Reverse( );

                    foreach ( var subElement in subElements )
                    {
                        var norms = subElement.GetNormsElement( );
                        if ( norms == null || norms.IsIgnored )
                            continue;

                        if ( norms.UpdateNormsValues( revitDoc ) )
                            subElement.SetEntity( norms.CreateExtensibleStorage( ) );
                    }

                    // The parent element is recalculated last, after all of its nested
                    // sub-components have been updated.
                    var normsElement = element.GetNormsElement( );
                    if ( normsElement == null || normsElement.IsIgnored )
                        continue;

                    if ( normsElement.UpdateNormsValues( revitDoc ) )
                        element.SetEntity( normsElement.CreateExtensibleStorage( ) );
                }

                trans.Commit( );
            }
        }

        /// <summary>
        /// Получает все вложенные элементы(включая вложенные во вложенные) родительского элемента содержащие сметные нормы
        /// </summary>
        /// <param name="parentElement">Родительский элемент</param>
        /// <param name="revitDoc">Документ Revit</param>
        List<Autodesk.Revit.DB.Element> GetSubElementsWithNorms( Autodesk.Revit.DB.Element parentElement, Autodesk.Revit.DB.Document revitDoc )
        {
            // Returns an empty list for elements that are not family instances or have no
            // sub-components. Each level first adds the direct sub-components that have norms,
            // then the descendants of each direct sub-component in order. For example, parent P
            // with subs A and B, where A has sub C, yields [A, B, C] when all three have norms.
            // Sub-components without norms are still descended into.
            List<Autodesk.Revit.DB.Element> subElements = new List<Autodesk.Revit.DB.Element>( );

            var parentFI = parentElement as Autodesk.Revit.DB.FamilyInstance;
            if ( parentFI != null && parentFI.GetSubComponentIds( ).Count > 0 )
            {
                // subs is a deferred query enumerated twice, once for the filter and once for the
                // recursion, so GetElement runs twice per id.
                var subs = parentFI.GetSubComponentIds( ).Select( id => revitDoc.GetElement( id ) );

                subElements.AddRange( subs.Where( e => e.HasNorms( false, false ) ) );

                foreach ( var subElement in subs )
                    subElements.AddRange( GetSubElementsWithNorms( subElement, revitDoc ) );
            }

            return subElements;
        }
    }
}
