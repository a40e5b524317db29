/*
 * Tracks a named parameter's enabled flag against its value at construction, so IsChanged tells
 * whether the current value differs from the initial one; no change notifications are raised.
 */
namespace Valbevel.RalraVia.VMProxy
{
    using GalaSoft.MvvmLight;

    public class ParameterEnableSettings
    {
        private bool _initialEnabled;
        private bool _isEnabled;

        public ParameterEnableSettings(string name, bool isEnabled)
        {
            this.Name = name;
            this._initialEnabled = this._isEnabled = isEnabled;
        }

        public string Name { get; }

        public bool IsEnabled
        {
            get
            {
                return this._isEnabled;
            }

            set
            {
                if (this._isEnabled != value)
                {
                    this._isEnabled = value;
                    // Toggling back to the initial value clears IsChanged, so true, then false,
                    // then true ends unchanged.
                    this.IsChanged = this._isEnabled != this._initialEnabled;
                }
            }
        }

        public bool IsChanged { get; private set; }
    }
}
