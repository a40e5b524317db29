/*
 * Exports Revit schedules into a Specifications node, giving each schedule a Columns section
 * (headings, types, units, widths, grouping) and a Rows section (body cell text). To get usable
 * output, each schedule is altered first: a Guid project parameter field is added, blank lines and
 * footers are turned off, hidden grouping fields are shown and formats get full accuracy. All of
 * this runs inside one TransactionGroup that is always rolled back, so only the XML keeps the
 * results.
 */
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.RevitExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Valbevel.RalraVia.XmlInterop
{
    public static class SpecToXmlExporter
    {
        public static void CreateSpecificationsSection(
            Document doc,
            List<ViewSchedule> viewSchedules,
            XmlNode rootNode,
            ref int counter,
            ProgressDialog progressDialog = null)
        {   
            var xmlSpecRoot = rootNode.AddNode("Specifications");

            using (var tg = new TransactionGroup(doc))
            {
                tg.Start();
                try
                {
                    var paramGuid = doc.CreateNewProjectParameterGuid(
                        "Guid",
                        BuiltInParameterGroup.PG_DATA);

                    foreach (var schedule in viewSchedules)
                    {
                        var isPrepared = PrepareSchedule(schedule, paramGuid);
                        if (isPrepared)
                        {
                            CreateScheduleSection(
                                schedule,
                                xmlSpecRoot,
                                doc);

                            // counter is shared by ref and grows by 10 per exported schedule, so
                            // starting at 20, three schedules leave it at 50. Cancellation is
                            // checked only after a schedule is written.
                            progressDialog?.UpdateStatus("Импорт спецификаций...", counter += 10);
                            if (progressDialog != null && progressDialog.ProcessCancelled) break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the whole loop, but Specification nodes already written
                    // stay in the XML.
                    Logger.Debug("Failed to create specification section: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    // Rollback runs whether the export succeeded, failed or was cancelled, undoing
                    // the parameter, added fields and format changes.
                    tg.RollBack();
                }
            }
        }

        private static bool PrepareSchedule(ViewSchedule schedule, Guid paramGuid)
        {
            // A body with at most one row counts as having no data, and the schedule is skipped.
            bool hasData = schedule.GetTableData().GetSectionData(SectionType.Body).NumberOfRows > 1;
            if (!hasData)
                return false;

            schedule.SetGuidField(paramGuid);
            bool isFieldAdded;
            var scheduleField = schedule.AddFieldToSchedule(
                "Guid",
                out isFieldAdded);

            // Only a newly added Guid field triggers itemizing, so each element gets its own row,
            // and turns headers off.
            if (isFieldAdded)
            {
                using (var transaction = new Transaction(schedule.Document, "AddField"))
                {
                    transaction.Start();
                    if (!schedule.Definition.IsItemized) schedule.Definition.IsItemized = true;
                    if (schedule.Definition.ShowHeaders) schedule.Definition.ShowHeaders = false;
                    schedule.Definition.AddField(scheduleField);
                    transaction.Commit();
                }
            }

            return true;
        }

        /// <summary>
        /// Creates specification xml section
        /// </summary>
        public static void CreateScheduleSection(
            ViewSchedule schedule,
            XmlNode rootNode,
            Document doc)
        {
            XmlNode xmlSpecNode = null;
            try
            {
                //Using transaction fixes "Formatting..." bug.
                using (var transaction = new Transaction(doc, "CollectData"))
                {
                    transaction.Start();

                    xmlSpecNode = rootNode.AddNode("Specification");
                    xmlSpecNode.AddAttribute("Name", schedule.Name);
                    // Columns must come before rows: the column pass shows hidden grouping fields
                    // and changes formats, and the row pass then reads the changed schedule's
                    // text.
                    CreateSpecColumnsSection(doc, schedule, xmlSpecNode);
                    CreateSpecRowsSection(xmlSpecNode, schedule);

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // A partly built Specification node is taken out of the XML, and the caller
                // continues with the next schedule.
                if (xmlSpecNode != null)
                    rootNode.RemoveChild(xmlSpecNode);
                Logger.Debug($"Failed to create specification node for {schedule?.Name}: " + ex.Message);
            }
        }

        /// <summary>
        /// Adjusts SortGroup fields to prevent empty groups (one per field) in spec
        /// </summary>
        /// <param name="schedule">A schedule whose grouping fields are adjusted</param>
        /// <returns>List of SortGroupFields fieldId</returns>
        private static List<ScheduleFieldId> AdjustSortGroupFields(ViewSchedule schedule)
        {
            // The returned IDs keep sort/group order, so a field's list index is its grouping
            // level.
            var sortGroupInfo = schedule.Definition.GetSortGroupFields();
            foreach (var item in sortGroupInfo)
            {
                item.ShowBlankLine = false;
                item.ShowFooter = false;
            }

            schedule.Definition.SetSortGroupFields(sortGroupInfo);
            return sortGroupInfo.Select(f => f.FieldId).ToList();
        }

        private static List<int> GetColumnsWidthInPixels(ViewSchedule schedule)
        {
            var tableData = schedule.GetTableData().GetSectionData(SectionType.Body);
            var columnsWidthInPixels = new List<int>();

            for (var i = 0; i < tableData.NumberOfColumns; ++i)
            {
                columnsWidthInPixels.Add(
                    tableData.GetColumnWidthInPixels(i));
            }

            return columnsWidthInPixels;
        }

        private static void CreateSpecColumnsSection(Document doc, ViewSchedule schedule, XmlNode specNode)
        {
            var xmlSpecNode = specNode.AddNode("Columns");
            var sortGroupFieldsInfo = AdjustSortGroupFields(schedule);
            var specColumnsWidth = GetColumnsWidthInPixels(schedule);

            var fieldCount = schedule.Definition.GetFieldCount();

            //Hidden fields that are not used for grouping are skipped
            int fieldCounter = 1;
            int bodyColumn = 0;
            for (var fieldOrder = 0; fieldOrder < fieldCount; ++fieldOrder)
            {
                var field = schedule.Definition.GetField(fieldOrder);
                var groupedFieldIndex = sortGroupFieldsInfo.IndexOf(field.FieldId);
                // Hidden fields are dropped unless they group the schedule. Number counts only
                // emitted columns from 1, so it can differ from fieldOrder.
                if (field.IsHidden && groupedFieldIndex < 0) continue;

                var xmlSpecColumnNode = xmlSpecNode.AddNode("Column");
                xmlSpecColumnNode.AddAttribute("Number", fieldCounter);

                var headingTemplate = String.IsNullOrWhiteSpace(field.ColumnHeading) ? field.GetName() : field.ColumnHeading;
                var name = PostProcessTextForSpec(headingTemplate);

                xmlSpecColumnNode.AddAttribute("Name", name);

                // Any column whose processed name is exactly Guid, including the one
                // PrepareSchedule added, is typed Guid with no unit.
                if (name == "Guid")
                    xmlSpecColumnNode.AddAttribute("Type", "Guid");
                else
                {
                    //Get format options
                    var formatOptions = CreateFormatOptionsForScheduleField(doc, field);

                    GetUnitsInfoFromScheduleField(
                        field,
                        formatOptions,
                        out string unitType, out string unit);

                    xmlSpecColumnNode.AddAttribute("Type", unitType);
                    xmlSpecColumnNode.AddAttribute("Unit", unit);
                }

                if (field.DisplayType.Equals(ScheduleFieldDisplayType.Totals))
                    xmlSpecColumnNode.AddAttribute("Sum", 1);

                // The body holds visible fields alone, so a visible field takes the next body width
                // and a hidden grouping field, with no body column yet, gets 0.
                var width = !field.IsHidden && bodyColumn < specColumnsWidth.Count ? specColumnsWidth[bodyColumn++] : 0;
                xmlSpecColumnNode.AddAttribute("Width", width);

                if (groupedFieldIndex >= 0)
                {
                    xmlSpecColumnNode.AddAttribute("Group", groupedFieldIndex + 1);

                    // A hidden grouping field is flagged Hidden and then shown, so its values
                    // appear in the rows read later. A visible group header is flagged Header and
                    // switched off.
                    if (field.IsHidden)
                    {
                        xmlSpecColumnNode.AddAttribute("Hidden", 1);
                        field.IsHidden = false;

                        var groupHeader = schedule.Definition.GetSortGroupField(groupedFieldIndex);
                        if (groupHeader.ShowHeader)
                        {
                            xmlSpecColumnNode.AddAttribute("Header", 1);
                            groupHeader.ShowHeader = false;
                            // The field is a copy, so the changed list is written back.
                            var sortGroupFields = schedule.Definition.GetSortGroupFields();
                            sortGroupFields[groupedFieldIndex] = groupHeader;
                            schedule.Definition.SetSortGroupFields(sortGroupFields);
                        }
                    }
                }

                ++fieldCounter;
            }
        }

        private static FormatOptions CreateFormatOptionsForScheduleField(Document doc, ScheduleField field)
        {
            var formatOptions = field.GetFormatOptions();

            // Default formatting with a known unit type takes the document's options for that unit
            // type.
            if (formatOptions.UseDefault && field.UnitType != UnitType.UT_Undefined)
            {
                formatOptions = doc.GetUnits().GetFormatOptions(field.UnitType);
            }

            // Explicit options get accuracy 1e-12 where valid and no digit grouping, and are
            // written back so the cell text carries them.
            if (!formatOptions.UseDefault)
            {
                if (formatOptions.IsValidAccuracy(1e-12))
                {
                    formatOptions.Accuracy = 1e-12;
                }

                formatOptions.UseDigitGrouping = false;
                field.SetFormatOptions(formatOptions);
            }

            return formatOptions;
        }

        private static void GetUnitsInfoFromScheduleField(ScheduleField field, FormatOptions formatOptions, out string unitType, out string unit)
        {
            unit = string.Empty;
            if (!formatOptions.UseDefault)
            {
                unitType = UnitTypeConverter.ConvertUnitTypeToTypeString(field.UnitType);
                unit = UnitTypeConverter.ConvertUnitTypeToString(formatOptions.DisplayUnits);
                return;
            }

            // Without explicit formatting, a totalable field is Number if it has no unit type and
            // otherwise its converted type, and any other field is Text. Unit stays empty.
            if (field.CanTotal())
                unitType = field.UnitType.Equals(UnitType.UT_Undefined) ? "Number" : UnitTypeConverter.ConvertUnitTypeToTypeString(field.UnitType);
            else
                unitType = "Text";
        }

        private static void CreateSpecRowsSection(XmlNode specNode, ViewSchedule schedule)
        {
            var xmlSpecNode = specNode.AddNode("Rows");

            var tableData = schedule.GetTableData().GetSectionData(SectionType.Body);
            int rowsCount = tableData.NumberOfRows;
            int columnsCount = tableData.NumberOfColumns;

            for (var rowOrder = 0; rowOrder < rowsCount; ++rowOrder)
            {
                var xmlRowNode = xmlSpecNode.AddNode("Row");
                xmlRowNode.AddAttribute("Number", rowOrder);

                var sb = new StringBuilder();
                for (var columnOrder = 0; columnOrder < columnsCount; ++columnOrder)
                {
                    // Cells are joined by a broken bar with none after the last, so A, B and C
                    // give "A¦B¦C". Row Number is zero-based, unlike the column Number.
                    sb.Append(schedule.GetCellText(SectionType.Body, rowOrder, columnOrder));
                    if (columnOrder != columnsCount - 1)
                        sb.Append("¦");
                }

                xmlRowNode.AddAttribute("Value", PostProcessTextForSpec(sb.ToString()));
            }
        }

        private static string PostProcessTextForSpec(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // For example, "m²" becomes "m2", and only CRLF pairs become spaces.
            return text.Replace("²", "2").Replace("³", "3").Replace("\r\n", " ");
        }
    }
}
