/*
 * Observable named filter whose value list is seeded with a placeholder entry meaning "not set".
 * The selection starts at that placeholder and returns to it whenever the list is replaced.
 * ToString yields the current choice.
 */
namespace Valbevel.RalraVia.VMProxy
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using GalaSoft.MvvmLight;

    public class SelectionFilter : ViewModelBase
    {
        public SelectionFilter(string name)
        {
            this.Name = name;
            this.Values = new ObservableCollection<string>() { EmptyValue };
            this.SelectedValue = EmptyValue;
        }

        public SelectionFilter(string name, IEnumerable<string> values)
            : this(name)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            foreach (var item in values)
            {
                // Input equal to the placeholder is skipped so the placeholder appears once at the
                // head; values A, placeholder, B give placeholder, A, B.
                if (item != EmptyValue)
                {
                    this.Values.Add(item);
                }
            }
        }

        /// <summary>
        /// Compared by string value, so any input text equal to this literal is treated as the
        /// placeholder.
        /// </summary>
        public static string EmptyValue => "<Не установлено>";

        public string Name { get; private set; }

        public string SelectedValue
        {
            get
            {
                return this._selectedValue;
            }

            set
            {
                this.Set(ref this._selectedValue, value);
            }
        }

        public ObservableCollection<string> Values
        {
            get
            {
                return this._values;
            }

            set
            {
                this.Set(ref this._values, value);
                // Replacing the whole list resets the selection to the placeholder, so an earlier
                // choice never carries over to a new list.
                this.SelectedValue = EmptyValue;
            }
        }

        public override string ToString()
        {
            return this.SelectedValue;
        }

        #region Fields
        private string _selectedValue;
        private ObservableCollection<string> _values;
        #endregion
    }
}
