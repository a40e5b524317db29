/*
 * Brings a model's stored settings and cost-norm data up to the schema versions this build knows,
 * and refuses models written with a newer version. UpgradeSettings and UpgradeNorms each compare
 * the version recorded in the document with the repository's current version, and they stamp the
 * document with the new version only after the upgrade succeeds. The norm upgrade collects the
 * elements that hold an entity of the document's schema and rewrites those entities inside one
 * Revit transaction. It runs either directly or, above 100 elements, from a modal progress dialog
 * that can cancel and roll back. The collector and the last error text are kept in fields because
 * DoUpgrade can be reached through the dialog's ContentRendered event, which cannot pass them as
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Класс для обновления схем данных с нормами, выполняющий:
    /// - обновление норм в коллекции сметных данных элементов проекта
    ///   на основе загруженного раннее справочника Norms.xml;
    /// - при невозможности обновления - нормы очищаются.
    /// </summary>
    internal class NormsUpgrader
    {
        private Document _document;
        /// <summary>
        /// Only Suspend and Resume are called on it here; they bracket the norm rewrite so that it
        /// stays paused while entities are replaced, even when the rewrite throws.
        /// </summary>
        private NormsUpdater _updater;

        /// <summary>
        /// Element count above which the progress dialog is shown; the test is strict, so exactly
        /// 100 elements are upgraded without a dialog and 101 get one.
        /// </summary>
        private const int _thresholdStepsCount = 100;
        /// <summary>
        /// Set by ProcessElementsUpgrade and iterated by DoUpgrade; it is a field because DoUpgrade
        /// may be started from the dialog's ContentRendered handler, whose signature carries no
        /// collector.
        /// </summary>
        private FilteredElementCollector _currentCollector;
        
        /// <summary>
        /// Logged and shown by both the settings path and the norm path whenever the document's
        /// version number is higher than this build's current version.
        /// </summary>
        const string _unableDowngradeError = "Необходимо обновление программы 'Galrinex: 5D Смета'!\n\n" +
                                            "В проекте присутствуют элементы, созданные в более новой версии программы. \n" +
                                            "Команды на вкладке 'Сметная информация' будут недоступны для данного проекта.";
        /// <summary>
        /// Filled by DoUpgrade when it ends with null, and read by TryToUpgradeNorms to build the
        /// error message; it keeps the previous text until it is overwritten.
        /// </summary>
        string _lastErrorMessage = string.Empty;

        public NormsUpgrader(Document revitDoc, NormsUpdater normsUpdater)
        {
            this._document = revitDoc;
            this._updater = normsUpdater;
        }

		#region Public methods

        /// <returns>True, если обновление схемы прошло успешно</returns>
        public bool UpgradeSettings()
        {
            int currentVersion = SettingsSchemaRepository.CurrentVersion;
            // An equal version returns true at once without touching the document; any other value
            // goes to TryToUpgradeSettings, including a negative one, which that method accepts as
            // success.
            int documentVersion = _document.GetSettingsVersion();

            if (documentVersion == currentVersion)
            {
                //нет необходимости обновлять
                return true;
            }

            //попытка обновить схемы
            bool res = TryToUpgradeSettings(currentVersion, documentVersion);

            // The version is stamped only after success, so a failed upgrade leaves the old
            // version in place and the next call tries again. For a document version of -1,
            // TryToUpgradeSettings returns true and the document is stamped with the current
            // version without any data being converted.
            if (res)
            {
                _document.SetSettingsVersion(currentVersion);
            }

            return res;
        }

        /// <returns>True, если обновление схемы прошло успешно</returns>
        public bool UpgradeNorms()
        {
            int currentVersion = NormsSchemaRepository.CurrentVersion;
            int documentVersion = _document.GetNormsVersion();

            if (documentVersion == currentVersion)
            {
                //нет необходимости обновлять
                return true;
            }

            //попытка обновить схемы
            bool? res = TryToUpgradeNorms(currentVersion, documentVersion);

            if (res == true)
            {
                _document.SetNormsVersion(currentVersion);
            }

            // Only true maps to true; false and null both map to false, so callers cannot tell a
            // cancellation from an error.
            return res.GetValueOrDefault();
        }

		#endregion //Public methods

		#region Upgrade implementation

		/// <returns>True, если обновление схемы прошло успешно</returns>
        private bool TryToUpgradeSettings(int currentVersion, int documentVersion)
		{
            // A negative version is accepted as success, and the caller then stamps the current
            // version.
            if (documentVersion < 0)
            {
                //неизвестная версия схемы - не должно быть в данном месте
                return true;
            }
               
            bool bRet = true;

            // For an older document, the conversion is delegated to the document's UpgradeSettings
            // extension; any exception is logged, shown to the user and turned into false.
            if (documentVersion < currentVersion)
            {
                //try to upgrade schema
                try
                {
                    Logger.Debug(String.Format("Начинаем обновление настроек с версии {0} до версии {1}",
                                               documentVersion, currentVersion));

                    _document.UpgradeSettings();

                    Logger.Debug("Обновление настроек выполнено успешно");
                }
                catch (Exception ex )
                {
                    Logger.ErrorException("NormsUpdater.TryToUpgradeSettings", ex);
                    MessageBox.Show("Ошибка при обновлении схемы настроек: " + ex.Message, "Ошибка", MessageBoxButton.OK);
                    bRet = false;
                }
            }
            else if (documentVersion > currentVersion)
            {
                // A document newer than this build cannot be downgraded, so the user is warned and
                // false is returned, which leaves the stored version untouched.
                Logger.Error("NormsUpdater.TryToUpgradeSettings", _unableDowngradeError);
                MessageBox.Show(_unableDowngradeError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);

                bRet = false;
            }

            return bRet;
		}

        private bool? TryToUpgradeNorms(int currentVersion, int documentVersion)
        {
            if (documentVersion < 0)
            {
                //неизвестная версия схемы - не должно быть в данном месте
                return true;
            }

            bool? bRet = true;

            if (documentVersion < currentVersion)
            {
                Logger.Debug(String.Format("Начинаем обновление норм с версии {0} до версии {1}",
                                           documentVersion,
                                           currentVersion));
            
                //to prevent incorrect norms update
                _updater.Suspend();

                //попытка обновить схемы
                try
                {
                    // False, a user cancel, shows no message; null shows the text that DoUpgrade
                    // stored in _lastErrorMessage.
                    bRet = ProcessElementsUpgrade(documentVersion);
                    
                    if (!bRet.HasValue)
                    {
                        MessageBox.Show("Ошибка при обновлении схемы сметных норм: " + _lastErrorMessage, "Ошибка", MessageBoxButton.OK);
                    }
                    
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("NormsUpdater.TryToUpgradeNorms", ex);
                    
                    MessageBox.Show("Ошибка при обновлении схемы сметных норм: " + ex.Message, "Ошибка", MessageBoxButton.OK);
                    // DoUpgrade catches its own exceptions, so failures here come from the code
                    // around it, such as building the filter and collector or showing the dialog.
                    bRet = null;
                }
                finally
                {
                    // Runs on success, cancel and failure alike, so the updater is never left
                    // suspended after this method.
                    _updater.Resume();
                }
            }
            else if (documentVersion > currentVersion)
            {
                Logger.Error("NormsUpdater.TryToUpgradeNorms", _unableDowngradeError);
                
                MessageBox.Show(_unableDowngradeError, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                // Null rather than false, matching the error outcome of the upgrade path;
                // UpgradeNorms turns it into false and leaves the version unchanged.
                bRet = null;
            }

            return bRet;
        }

        #endregion //Upgrade implementation

        #region Sometrix data upgrade methods

        /// <returns>Возвращает false, если была нажата кнопка Abort</returns>
        private bool? ProcessElementsUpgrade(int documentVersion)
        {
            //формируем коллекцию элементов, которые хранят сметные данные до текущей версии схемы включительно
            ExtensibleStorageFilter filter = new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid(documentVersion));
            
            // The filter matches elements that carry an entity of the schema whose NormsElement
            // GUID belongs to the document's stored version; since that GUID differs in every
            // version, elements written only under another version are not matched. Count() is a
            // LINQ enumeration of the collector and runs twice here.
            _currentCollector = new FilteredElementCollector(_document).WherePasses(filter);
            
            // Example: 250 matching elements exceed 100, so a dialog with StepCount 250 is shown;
            // 40 elements are upgraded directly with no dialog.
            if (_currentCollector.Count() > _thresholdStepsCount)
            {
                //show waiting dialog
                ProgressDialog progressDialog = new ProgressDialog();
                progressDialog.Title = "Обновление схем сметных норм";
                progressDialog.CurrentProcess = "Начинаем обновление...";
                progressDialog.StepCount = _currentCollector.Count();
                // The upgrade starts from ContentRendered so the dialog is on screen before the
                // long loop runs; this method then returns whatever ShowDialog returns, because
                // the handler discards DoUpgrade's own result.
                progressDialog.ContentRendered += new EventHandler(OnProgressAppeared);
                return progressDialog.ShowDialog();

            }

            //there's no need to show waiting dialog
            return DoUpgrade(null);
        }

        /// <summary>
        /// Bridges the dialog's ContentRendered event to DoUpgrade and hands it the dialog, so the
        /// loop can report progress and check for cancellation.
        /// </summary>
        private void OnProgressAppeared(object sender, EventArgs e)
        {
            ProgressDialog progressDialog = sender as ProgressDialog;
            if (progressDialog == null)
            {
                throw new Exception("Не удалось создать диалог прогресса!");
            }

            DoUpgrade(progressDialog);
        }

        private bool? DoUpgrade(ProgressDialog progressDialog)
        {
            // The norms version stored in the document still holds the old value here, because
            // UpgradeNorms stamps the new one only after this method reports success; it selects
            // the schema under which the existing entities were written.
            int normsDocumentVersion = _document.GetNormsVersion();
            Schema normsSchema = NormsElement.GetOrCreateSchema(normsDocumentVersion);
            bool? bRet = true;

            try
            {
                // All elements are changed within this single transaction, so a cancel or a failed
                // commit leaves no element half upgraded.
                using (Transaction transaction = new Transaction(_document))
                {
                    transaction.Start("Upgrade Norms Schema");

                    int progressCounter = 0;
                    foreach (Element elem in _currentCollector)
                    {
                        if (progressDialog != null)
                        {
                            // The counter is passed before it is incremented, so steps are
                            // reported as 0, 1, 2 and so on up to StepCount minus one.
                            progressDialog.UpdateStatus("Обновление элементов...", progressCounter++);

                            //check Abort flag
                            if (progressDialog.ProcessCancelled)
                            {
                               // Cancellation is checked before the current element is touched;
                               // the rollback after the loop undoes the elements already
                               // rewritten.
                               break;
                            }
                        }

                        Entity normsEntity = elem.GetEntity(normsSchema);

                        //create norms object
                        NormsElement normsElem = new NormsElement(false);
                        // An entity that cannot be read into a NormsElement is removed instead of
                        // converted, so the element loses its norms and the loop moves on; such
                        // elements are only logged, not reported to the user.
                        if (!normsElem.UpdateFromExtensibleStorage(normsEntity))
                        {
                            //was unable to upgrade
                            elem.DeleteEntity(normsSchema);
                            Logger.Error("NormsUpgrader.DoUpgrade", "Failed to upgrade norms for element " + elem.Name + " (id: " + elem.UniqueId + ")");
                            continue;
                        }

                        //store updated norm elem to extensible storage of element
                        Entity newNormsEntity = normsElem.CreateExtensibleStorage();

                        //замена всех данных в Extensible Storage
                        elem.DeleteEntity(normsSchema);
                        // The old entity is deleted before the new one is set, so the element ends
                        // up holding only the entity built by CreateExtensibleStorage.
                        elem.SetEntity(newNormsEntity);
                    }

                    Logger.Debug("Обновление норм выполнено успешно");
                    
                    // The rollback discards every element change made in the loop and yields
                    // false, which TryToUpgradeNorms treats as a cancel and shows no message for.
                    if (progressDialog != null && progressDialog.ProcessCancelled)
                    {
                        transaction.RollBack();
                        bRet = false;
                    }
                    else if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        // A commit that does not reach Committed is a failure without an
                        // exception, so the message is stored for TryToUpgradeNorms to show.
                        bRet = null;
                        _lastErrorMessage = "Ошибка при завершении обновления норм";
                        Logger.Error("DoUpgrade", _lastErrorMessage);
                    }
                }
                    
            }
            catch (Exception ex)
            {
                // Any exception during reading, writing or committing ends here with null, and the
                // transaction is left uncommitted when the using block disposes of it.
                bRet = null;
                _lastErrorMessage = ex.Message;
                Logger.ErrorException("NormsUpdater.DoUpgrade", ex);
            }
            finally
            {
                // Finish runs on every outcome, so the dialog is closed even after an exception;
                // it receives the same true, false or null that this method returns.
                if (progressDialog != null)
                {
                    //close dialog
                    progressDialog.Finish(bRet);
                }
            }

            return bRet;
        }
#endregion

        #region Old ribbon controls disabling

        /// <summary>
        /// Removes the version-1 norm schema, together with all its entities, from the document
        /// when any element still carries it, and tells the user how many elements lost their
        /// norms. It returns true when there was nothing to erase or the erase succeeded, and null
        /// on an exception.
        /// </summary>
        [Obsolete]
        private bool? TryToDeleteLegacyNorms()
        {
            bool? ret = true;

            try
            {
                ExtensibleStorageFilter filter = new ExtensibleStorageFilter( NormsSchemaRepository.GetSchemaGuid(1) );
                // The count is taken before erasing because afterwards no element matches the
                // filter; it is used only in the message.
                int elementsCount = new FilteredElementCollector(_document).WherePasses(filter).Count();
            
                if (elementsCount > 0)
                {
                    Schema previousSchema = NormsElement.GetOrCreateSchema(1);
                    Schema.EraseSchemaAndAllEntities(previousSchema, true);

                    MessageBox.Show(String.Format( "Удалены устаревшие схемы. Нормы удалены из {0} элементов", elementsCount),
                                              "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("NormsUpgrader.TryToDeleteLegacyNorms", ex);
           
                MessageBox.Show("Ошибка при удалении старых схем: " + ex.Message + "\nКоманды будут недоступны.",
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                ret = null;
            }
            return ret;
        }

        #endregion
    }
}
