/*
 * Lets one workstation at a time edit shared settings by creating a lock file and a station file
 * in a folder read from the registry. Lock holds a StreamWriter open on the lock file for as long
 * as the lock lasts. Another session's attempt to delete that file then fails, and that failure is
 * how a live lock is told apart from a stale one left behind. The station file holds this machine
 * and user name, so a blocked user can be told who holds the lock. UnLock closes the writer and
 * deletes both files.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Класс для блокировки доступа к файлу настроек пользователями.
    /// При попытке пользователя изменить файл настроек, невозможно его сохранить,
    /// если определен файл, который подтверждает блокировку, создаваемый программой.
    /// </summary>
    public class ExclusiveLock
    {
        /// <summary>
        /// Имя каталога, где устанавливаются файлы блокировки.
        /// По умолчанию, устанавливается имя общего ресурса, используемого для обмена настройками.
        /// </summary>
		static string _lockPathName = RegistryTools.GetLockPathFromRegistry();


        /// <summary>
        /// Имя файла блокировки
        /// </summary>
        static string _fileExclusiveName = "settings.loc";

        /// <summary>
        /// Имя файла станции, на которой работает пользователь
        /// </summary>
        static string _fileStationName = "settings.stn";

        /// <summary>
        /// Имя потока, который работает с файлом блокировки настроек
        /// </summary>
        StreamWriter _sw;

        /// <summary>
        /// Имя станции, где запущен Revit
        /// </summary>
        string _StnName = System.Environment.MachineName + "#"  + System.Environment.UserName;

        #region Конструктор
        //----------------------------------------------------------------
        public ExclusiveLock()
        {
        }
        #endregion
        //----------------------------------------------------------------

        /// <summary>
        /// Установить блокировку файла настроек
        /// </summary>
        public bool Lock()
        {
            // The folder path comes from the registry when the class is first used; without it
            // neither file can be located, so this throws rather than returning false.
            if (string.IsNullOrEmpty(_lockPathName))
            {
                throw new Exception("Не установлен путь к программе в реестре!");
            }

            string exclusivePath = GetFileExclusivePath();
            string stationPath = GetFileStationNamePath();
            // An existing lock file may be stale, left after a session ended without UnLock;
            // deleting it then succeeds, and locking proceeds as if the file had been absent.
            if (File.Exists(exclusivePath))
            {
                    try
                    {
                        // Errors are swallowed because failure is expected when another process
                        // holds the file open; the existence check that follows decides the
                        // outcome.
                        File.Delete(exclusivePath);
                    }
                    catch { }
                    // The file survived the delete, so another writer still holds it open and the
                    // lock is refused with false.
                    if (File.Exists(exclusivePath))
                    {
                        string message = "Настройки не доступны, так как сейчас с ними работает другой пользователь!";
                        try
                        {
                            // The station file only improves the message, and any failure to read
                            // it keeps the generic text. Example: a first line of HOST#user yields
                            // a message that names HOST#user.
                            if (File.Exists(stationPath))
                            {
                                using (StreamReader sr = new StreamReader(stationPath, Encoding.Default))
                                {
                                    string s = sr.ReadLine();
                                    if (!string.IsNullOrEmpty(s))
                                    {
                                        message = string.Format("Настройки не доступны, так как сейчас с ними работает: {0}!", s);
                                    }
                                }
                            }
                        }
                        catch { }

                        MessageBox.Show(message, "Сообщение", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
            }

            try
            {
                // This writer is kept open in _sw and is what makes other sessions' File.Delete
                // fail; it is closed only in UnLock. The false argument truncates any existing
                // file.
                _sw = new StreamWriter(exclusivePath, false, Encoding.Default);

                // The station file is written and closed at once, so others can read it while the
                // lock is held; its text is the machine name, '#' and the user name taken from the
                // environment.
                StreamWriter sw = new StreamWriter(stationPath,
                                                    false, 
                                                    Encoding.Default);
                sw.Write(_StnName);
                sw.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Не удалось создать файлы блокировки: {0} и/или {1}!\nОшибка: {2}",
                                                exclusivePath, stationPath, ex.Message), 
                                "Сообщение", MessageBoxButton.OK, MessageBoxImage.Error);
                // Cleans up whatever was created before the failure, such as a lock file that was
                // created before the station file could be written.
                UnLock();
                return false;
            }
            return true;
        }
        //----------------------------------------------------------------

        /// <summary>
        /// Снять блокировку файла настроек
        /// </summary>
        public void UnLock()
        {
            if (string.IsNullOrEmpty(_lockPathName))
            {
                throw new Exception("Не установлен путь к программе в реестре!");
            }

            string exclusivePath = GetFileExclusivePath();
            string stationPath = GetFileStationNamePath();
            // Nothing is done when there is no lock file, so a repeated UnLock call does nothing.
            if (File.Exists(exclusivePath))
            {
                try
                {
                    if (_sw != null)
                    {
                        // The writer must be closed first; while it is open, this process's own
                        // File.Delete on the lock file would fail the same way another session's
                        // does.
                        _sw.Close();
                    }
                    File.Delete(exclusivePath);
                    File.Delete(GetFileStationNamePath());
                }
                catch (Exception ex)
                {
                    // Failures are only reported and the method returns normally; deleting stops
                    // at the first file that cannot be removed.
                    MessageBox.Show(string.Format("Не удалось удалить файлы блокировки: {0} и/или {1}!\nОшибка: {2}", 
                                                    exclusivePath, 
                                                    stationPath,
                                                    ex.Message), 
                                    "Сообщение", 
                                    MessageBoxButton.OK, 
                                    MessageBoxImage.Error);
                }
            }
        }
        //----------------------------------------------------------------

        /// <summary>
        /// Получить имя файла блокировки
        /// </summary>
        public static string GetFileExclusivePath()
        {
            // Both paths are built from the registry folder; Path.Combine throws on a null folder,
            // and Lock and UnLock check the folder before calling these.
            return Path.Combine(_lockPathName, _fileExclusiveName);
            
        }
        //----------------------------------------------------------------

        /// <summary>
        /// Получить имя файла станции
        /// </summary>
        public static string GetFileStationNamePath()
        {
            return Path.Combine(_lockPathName, _fileStationName);
        }
        //----------------------------------------------------------------
    }
}
