/*
 * Builds the add-in's ribbon: the tab, the main panel with a button for each command class of
 * the assembly, the warning panel with its two pulldowns and the view-mode panel. Each button is
 * named after its command class, so the host gives it the id
 * CustomCtrl_%CustomCtrl_%<tab>%<panel>%<ClassName> that the add-in posts commands by. The
 * panels and buttons that the add-in shows, hides or relabels later are handed to
 * ExternalApplication.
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
            string tabName = ExternalApplication.NormsTabName;
            application.CreateRibbonTab(tabName);

            List<Type> commands = assembly.GetTypes()
                .Where(t => typeof(IExternalCommand).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => t.Name).ToList();

            RibbonPanel normsPanel = application.CreateRibbonPanel(tabName, NormsPanelName);
            foreach (Type command in commands.Where(c => !_changeWarningCommands.Concat(_reexportWarningCommands).Concat(_modeCommands).Contains(c.Name)))
            {
                var button = (PushButton)normsPanel.AddItem(CreateButtonData(command, assembly));
                if (command.Name == nameof(NormsPanelVisibilityCommand))
                    ExternalApplication.NormsPanelButton = button;
            }

            RibbonPanel warningPanel = application.CreateRibbonPanel(tabName, WarningPanelName);
            ExternalApplication.ChangeWarningPulldown = AddPulldown(warningPanel, "ChangeWarning", "Изменения", commands, _changeWarningCommands, assembly);
            ExternalApplication.ReexportWarningPulldown = AddPulldown(warningPanel, "ReexportWarning", "Требуется выгрузка", commands, _reexportWarningCommands, assembly);

            RibbonPanel modePanel = application.CreateRibbonPanel(tabName, ModePanelName);
            foreach (Type command in commands.Where(c => _modeCommands.Contains(c.Name)))
            {
                var button = (PushButton)modePanel.AddItem(CreateButtonData(command, assembly));
                if (command.Name == nameof(ExitModeViewCommand))
                    ExternalApplication.ExitViewModeButton = button;
            }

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

        private static PushButtonData CreateButtonData(Type command, Assembly assembly)
        {
            string text = command.Name.EndsWith("Command") ? command.Name.Substring(0, command.Name.Length - "Command".Length) : command.Name;
            return new PushButtonData(command.Name, text, assembly.Location, command.FullName);
        }
    }
}
