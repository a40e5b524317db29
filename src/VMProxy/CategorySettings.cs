/*
 * Observable category entry for settings, holding a built-in category id, a display name, that
 * category's parameter settings and a selection flag that notifies bound views when it changes.
 * Equality and hashing use only the id. As a result, two entries for the same category compare
 * equal, and collide in sets and dictionaries, even when their names or selection differ.
 */
namespace Valbevel.RalraVia.VMProxy
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using GalaSoft.MvvmLight;

    public class CategorySettings : ViewModelBase
    {
        private bool _sel;

        public CategorySettings(BuiltInCategory id, string name, List<ParameterEnableSettings> categoryParams, bool sel = true)
        {
            this.Id = id;
            this.Name = name;
            this.CategoryParameters = categoryParams;
            // Assigns the backing field directly, so construction raises no property change
            // notification.
            this._sel = sel;
        }

        public BuiltInCategory Id { get; }

        public string Name { get; }

        public List<ParameterEnableSettings> CategoryParameters { get; }

        public bool Sel
        {
            get
            {
                return this._sel;
            }

            set
            {
                this.Set(ref this._sel, value);
            }
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // No == overload is declared here, so this is a reference check that short-circuits
            // comparing an entry with itself.
            if (this == obj)
            {
                return true;
            }

            if (obj is null)
            {
                return false;
            }

            // Requiring the exact runtime type keeps a derived instance from equalling a base
            // instance that has the same id.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            return CheckEquality(this, (CategorySettings)obj);
        }

        protected static bool CheckEquality(CategorySettings first, CategorySettings second)
        {
            return first.Id == second.Id;
        }
    }
}
