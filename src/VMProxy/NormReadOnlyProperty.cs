/*
 * Immutable name and value pair for display with optional error text; a null error is stored as
 * empty, so IsValid is true exactly when no error text was given.
 */
namespace Valbevel.RalraVia.VMProxy
{
    public class NormReadOnlyProperty
    {
        public NormReadOnlyProperty(string name, string value, string errorInfo = null)
        {
            this.Name = name;
            this.Value = value;
            this.ErrorInfo = errorInfo ?? string.Empty;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public bool IsValid => string.IsNullOrEmpty(this.ErrorInfo);

        public string ErrorInfo { get; private set; }
    }
}
