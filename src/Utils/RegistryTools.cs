using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Valbevel.RalraVia.Utils
{
    public static class RegistryTools
    {
        /// <summary>
        /// Указывает на файл, который будет запускаться в автономном режиме в случае, если Регистр путь указывает на него.
        /// </summary>
        private const string AUTO_FILENAME = "config.exe";

        /// <summary>
        /// Указывает на файл, который будет запускаться в режиме сервера в случае, если Регистр путь указывает на него.
        /// </summary>
        private const string SERVER_FILENAME = "bsm.exe";

        /// <summary>
        /// Получение пути к временному каталогу программы из реестра
        /// </summary>
        public static string GetTempPathFromRegistry()
        {
            var pathWorkDir = GetWorkingDirectory();
            if (string.IsNullOrEmpty(pathWorkDir))
            {
                return string.Empty;
            }

            var pathServer = GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(pathServer))
            {
                return string.Empty;
            }

            return Path.Combine(pathWorkDir, "Temp");
        }

        /// <summary>
        /// Получение пути к каталогу данных программы из реестра
        /// </summary>
        public static string GetDataPathFromRegistry()
        {
            return Path.Combine(GetWorkingDirectory(), "Data");
        }

        /// <summary>
        /// Получение пути к каталогу блокировочных файлов программы из реестра
        /// </summary>
        public static string GetLockPathFromRegistry()
        {
            return Path.Combine(GetWorkingDirectory(), "Lock");
        }

        /// <summary>
        /// Получение пути к исполняемому файлу программы из реестра
        /// </summary>
        public static string GetServerPathFromRegistry()
        {
            var userRoot = Registry.CurrentUser;
            using (var registryKey = userRoot.OpenSubKey(@"Software\Valbevel\5D Смета"))
            {
                if (registryKey == null)
                {
                    throw new Exception("Не установлено расположение плагина в реестре!");
                }

                return registryKey.GetValue("Plugin") as string;
            }
        }

        public static bool CheckIfFirstRun()
        {
            const string propertyName = @"InWork";
            var rootKey = Registry.CurrentUser;
            using (var registryKey = rootKey.OpenSubKey(@"Software\Valbevel\5D Смета", true))
            {
                if (registryKey == null)
                {
                    return true;
                }

                var names = registryKey.GetValueNames();
                if (names.Contains(propertyName))
                {
                    return false;
                }

                registryKey.SetValue(propertyName, 1);
                return true;
            }
        }
        
        public static string GetWorkingDirectory()
        {
            var pathServer = GetServerPathFromRegistry();

            if (string.IsNullOrEmpty(pathServer))
            {
                return string.Empty;
            }

            string workDir = Path.GetDirectoryName(pathServer);
            if (IsAutonomousMode(pathServer))
            {
                return workDir;
            }

            string pathIniFile = Path.Combine(workDir, "bsm.ini");

            if (File.Exists(pathIniFile))
            {
                string workDirFromFile = File.ReadLines(pathIniFile, Encoding.GetEncoding(1251)).FirstOrDefault();

                if (!string.IsNullOrEmpty(workDirFromFile))
                {
                    workDir = workDirFromFile;
                }
            }

            return workDir;
        }

        /// <summary>
        /// Проверяет, находится ли программа в автономном режиме.
        /// </summary>
        public static bool IsAutonomousMode()
        {
            var pathServer = GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(pathServer))
            {
                return false;
            }

            return IsAutonomousMode(pathServer);
        }

        /// <summary>
        /// Проверяет, находится ли программа в автономном режиме.
        /// </summary>
        private static bool IsAutonomousMode(string pathServer)
        {
            if (string.IsNullOrEmpty(pathServer))
            {
                return false;
            }

            return string.Equals(Path.GetFileName(pathServer), AUTO_FILENAME, System.StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsValidServer(string pathServer)
        {
            if (string.IsNullOrEmpty(pathServer))
            {
                return false;
            }

            return string.Equals(Path.GetFileName(pathServer), SERVER_FILENAME, System.StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
