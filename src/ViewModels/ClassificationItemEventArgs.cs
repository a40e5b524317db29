/*
 * Event data carrying the tree node that became selected; parents pass it upward unchanged so the
 * window view model receives the deepest node.
 */
namespace Valbevel.RalraVia.ViewModels
{
    using System;
    public class ClassificationItemEventArgs : EventArgs
    {
        public ClassificationItemViewModel SelectedItem { get; }

        public ClassificationItemEventArgs(ClassificationItemViewModel item)
        {
            this.SelectedItem = item;
        }
    }
}
