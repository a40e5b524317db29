using System;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Описывает общие параметры Классификатора Итогов
    /// </summary>
    public struct ClassificatorParams
    {
        /// <summary>
        /// Guid общего параметра
        /// </summary>
        public string ParameterGuid { get; set; }

        /// <summary>
        /// Имя общего параметра
        /// </summary>
        public string ParameterName { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(ParameterGuid)
                && !string.IsNullOrWhiteSpace(ParameterName);
        }
    }
}
