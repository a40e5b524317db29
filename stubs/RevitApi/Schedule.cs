// Stand-in for the host program's API (Autodesk.Revit.DB schedules): not the real product.
// A schedule lists the elements of one category, a row each, with a column per field that reads
// the element's parameter of that name; row 0 of the body holds the headings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates Revit schedules. ScheduleDefinition holds the fields and the sorting and grouping
    /// settings. On every call, ViewSchedule rebuilds its rows from the non-type elements of the
    /// definition's category, ordered by element id. TableSectionData counts those rows and the
    /// visible columns, and GetCellText reads headings and parameter text from the same lists.
    /// </summary>
    public enum SectionType { None = -1, Header, Body, Summary, Footer }
    public enum ScheduleFieldDisplayType { Standard, Totals, MinMax, Max, Min }
    public enum ScheduleFieldType { Instance, ElementType, Count, Formula, ProjectInfo, Material }

    public class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ScheduleFieldId f && f.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class SchedulableField
    {
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        /// <summary>The parameter name the field reads (the host resolves it from ParameterId).</summary>
        public string Name { get; set; }
        public string GetName(Document document) => Name;
    }

    public class ScheduleField
    {
        private FormatOptions _format = new FormatOptions();
        internal ScheduleField(ScheduleFieldId id, SchedulableField source) { FieldId = id; Source = source; }
        internal SchedulableField Source { get; }
        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId => Source.ParameterId;
        public ScheduleFieldType FieldType => Source.FieldType;
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; } = string.Empty;
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public UnitType UnitType { get; set; } = UnitType.UT_Undefined;
        public int GridColumnWidthInPixels { get; set; } = 100;
        public string GetName() => Source.Name;
        public bool CanTotal() => UnitType != UnitType.UT_Undefined;
        public FormatOptions GetFormatOptions() => new FormatOptions(_format);
        public void SetFormatOptions(FormatOptions options) => _format = new FormatOptions(options);
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
        internal ScheduleSortGroupField Copy() => (ScheduleSortGroupField)MemberwiseClone();
    }

    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private IList<ScheduleSortGroupField> _sortGroup = new List<ScheduleSortGroupField>();
        private int _nextId;
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId id) => _fields.First(f => f.FieldId.Equals(id));
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField(new ScheduleFieldId(_nextId++), field) { ColumnHeading = field.Name };
            _fields.Add(added);
            return added;
        }
        public ScheduleField AddField(ScheduleFieldType type, ElementId parameterId) => AddField(new SchedulableField(type, parameterId));
        public void RemoveField(ScheduleFieldId id) => _fields.RemoveAll(f => f.FieldId.Equals(id));
        public IList<SchedulableField> SchedulableFields { get; } = new List<SchedulableField>();
        internal ViewSchedule Owner { get; set; }
        /// <summary>The listed fields, and one for each shared parameter that the scheduled elements carry.</summary>
        public IList<SchedulableField> GetSchedulableFields() => SchedulableFields.Concat(
            (Owner?.Rows() ?? new List<Element>()).SelectMany(e => e.Parameters.Cast<Parameter>()).Where(p => p.IsShared).GroupBy(p => p.GUID)
                .Select(g => new SchedulableField(ScheduleFieldType.Instance, g.First().Id) { Name = g.First().Definition.Name })).ToList();
        public int GetSortGroupFieldCount() => _sortGroup.Count;
        // The host hands out and takes in copies of the sorting/grouping fields.
        public ScheduleSortGroupField GetSortGroupField(int index) => _sortGroup[index].Copy();
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroup.Select(f => f.Copy()).ToList();
        public void SetSortGroupFields(IList<ScheduleSortGroupField> fields) => _sortGroup = fields.Select(f => f.Copy()).ToList();
        public void AddSortGroupField(ScheduleSortGroupField field) => _sortGroup.Add(field.Copy());
    }

    public class TableSectionData
    {
        private readonly ViewSchedule _schedule;
        internal TableSectionData(ViewSchedule schedule) { _schedule = schedule; }
        public int NumberOfRows => _schedule.Rows().Count + 1;
        public int NumberOfColumns => _schedule.VisibleFields().Count;
        public int GetColumnWidthInPixels(int column) => _schedule.VisibleFields()[column].GridColumnWidthInPixels;
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        /// <summary>
        /// The section is ignored, so every section reports the body's rows and columns. In Revit,
        /// the header and the body each have their own data.
        /// </summary>
        public TableSectionData GetSectionData(SectionType section) => new TableSectionData(_schedule);
    }

    public class ViewSchedule : View
    {
        public ViewSchedule(Document d) : base(d) { Definition.Owner = this; }
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public TableData GetTableData() => new TableData(this);

        internal List<ScheduleField> VisibleFields() =>
            Enumerable.Range(0, Definition.GetFieldCount()).Select(Definition.GetField).Where(f => !f.IsHidden).ToList();

        /// <summary>
        /// Rows follow element id only. Sort/group fields and IsItemized do not change them here,
        /// although they do in Revit.
        /// </summary>
        internal List<Element> Rows() => new FilteredElementCollector(Document)
            .WhereElementIsNotElementType().OfCategoryId(Definition.CategoryId).ToElements().OrderBy(e => e.Id.IntegerValue).ToList();

        /// <summary>
        /// section is ignored here, so every section reads the body.
        /// </summary>
        public string GetCellText(SectionType section, int row, int column)
        {
            var field = VisibleFields()[column];
            if (row == 0) return string.IsNullOrEmpty(field.ColumnHeading) ? field.GetName() : field.ColumnHeading;
            var element = Rows()[row - 1];
            var owner = field.FieldType == ScheduleFieldType.ElementType ? Document.GetElement(element.GetTypeId()) : element;
            return owner?.LookupParameter(field.GetName())?.AsValueString() ?? string.Empty;
        }
    }
}
