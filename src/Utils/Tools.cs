/*
 * Builds the add-in's ribbon: the tab, the main panel with a button for each command class of
 * the assembly, the warning panel with its two pulldowns and the view-mode panel. Each button is
 * named after its command class, so the host gives it the id
 * CustomCtrl_%CustomCtrl_%<tab>%<panel>%<ClassName> that the add-in posts commands by. The
 * panels and buttons that the add-in shows, hides or relabels later are handed to
 * ExternalApplication. Every button names CommandAvailability, which the host asks whether its
 * command may run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia.Utils
{
    public static class Tools
    {
        /// <summary>
        /// The same tab name as ExternalApplication.NormsTabName.
        /// </summary>
        public const string TabName = "Сметная информация";
        public const string NormsPanelName = "Сметные нормы";
        public const string WarningPanelName = "Предупреждения";
        public const string ModePanelName = "Режим просмотра";

        private static readonly string[] _changeWarningCommands = { "SelectChangedWCommand", "ReportChandgedWCommand", "RecomendationsCommand" };
        private static readonly string[] _reexportWarningCommands = { "NormsExportWCommand", "ReportNormsExportWCommand" };
        private static readonly string[] _modeCommands = { "ExitModeViewCommand", "ModeViewSelectionResetCommand" };

        /// <summary>
        /// resourcesType is the assembly's strongly typed resources, meant for the button images;
        /// they hold none yet, so the buttons show their text only.
        /// </summary>
        public static void BuildUI(UIControlledApplication application, Assembly assembly, Type resourcesType)
        {
            application.CreateRibbonTab(TabName);

            List<Type> commands = LoadableTypes(assembly)
                .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IExternalCommand)))
                .OrderBy(t => t.Name).ToList();

            RibbonPanel normsPanel = application.CreateRibbonPanel(TabName, NormsPanelName);
            PushButton normsPanelButton = null;
            foreach (Type command in commands.Where(c => !_changeWarningCommands.Concat(_reexportWarningCommands).Concat(_modeCommands).Contains(c.Name)))
            {
                var button = (PushButton)normsPanel.AddItem(CreateButtonData(command, assembly));
                if (command.Name == "NormsPanelVisibilityCommand")
                    normsPanelButton = button;
            }

            RibbonPanel warningPanel = application.CreateRibbonPanel(TabName, WarningPanelName);
            PulldownButton changeWarning = AddPulldown(warningPanel, "ChangeWarning", "Изменения", commands, _changeWarningCommands, assembly);
            PulldownButton reexportWarning = AddPulldown(warningPanel, "ReexportWarning", "Требуется выгрузка", commands, _reexportWarningCommands, assembly);

            RibbonPanel modePanel = application.CreateRibbonPanel(TabName, ModePanelName);
            PushButton exitViewModeButton = null;
            foreach (Type command in commands.Where(c => _modeCommands.Contains(c.Name)))
            {
                var button = (PushButton)modePanel.AddItem(CreateButtonData(command, assembly));
                if (command.Name == "ExitModeViewCommand")
                    exitViewModeButton = button;
            }

            PassRibbonItemsToApplication(normsPanelButton, warningPanel, changeWarning, reexportWarning, modePanel, exitViewModeButton);
        }

        /// <summary>
        /// Gives ExternalApplication the panels and buttons it shows, hides and relabels.
        /// </summary>
        private static void PassRibbonItemsToApplication(PushButton normsPanelButton, RibbonPanel warningPanel, PulldownButton changeWarning,
            PulldownButton reexportWarning, RibbonPanel modePanel, PushButton exitViewModeButton)
        {
            ExternalApplication.NormsPanelButton = normsPanelButton;
            ExternalApplication.ChangeWarningPulldown = changeWarning;
            ExternalApplication.ReexportWarningPulldown = reexportWarning;
            ExternalApplication.ExitViewModeButton = exitViewModeButton;
            ExternalApplication.ContextWarningPanel = warningPanel;
            ExternalApplication.ContextModePanel = modePanel;
        }

        private static PulldownButton AddPulldown(RibbonPanel panel, string name, string text, List<Type> commands,
            string[] names, Assembly assembly)
        {
            var pulldown = (PulldownButton)panel.AddItem(new PulldownButtonData(name, text));
            foreach (Type command in commands.Where(c => names.Contains(c.Name)))
                pulldown.AddPushButton(CreateButtonData(command, assembly));
            return pulldown;
        }

        /// <summary>
        /// The assembly's types; those that cannot load, as on a runtime without WPF, are left out.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static PushButtonData CreateButtonData(Type command, Assembly assembly)
        {
            string text = command.Name.EndsWith("Command") ? command.Name.Substring(0, command.Name.Length - "Command".Length) : command.Name;
            return new PushButtonData(command.Name, text, assembly.Location, command.FullName)
                { AvailabilityClassName = typeof(CommandAvailability).FullName };
        }
    }
}
