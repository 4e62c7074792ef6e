/*
 * Shows a modal list of saved projects and returns a LibraryChoice pairing an action with a
 * project identity. Build fills a ListView with one Row per record: four text columns bind to Row
 * properties by name, and a fifth column shows that row's own edit and delete buttons. Every path
 * that picks an action stores it in a captured local and then closes the window. PickProject reads
 * that local through the delegate after ShowDialog returns. Closing without picking leaves Cancel
 * with Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Obtalix.Core.ProjectInfo;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui
{
    /// <summary>
    /// Identity is Guid.Empty when Action is Cancel from an unanswered dialog.
    /// </summary>
    public sealed record LibraryChoice(LibraryAction Action, Guid Identity);

    public static class ProjectLibraryDialog
    {
        public static LibraryChoice PickProject(IReadOnlyList<ProjectInfoRecord> projects, string libraryFolder, nint owner)
        {
            var glass = Build(projects, libraryFolder, owner, out var result);
            glass.Window.ShowDialog();
            return result();
        }

        internal static GlassWindow Build(IReadOnlyList<ProjectInfoRecord> projects, string libraryFolder, nint owner, out Func<LibraryChoice> result)
        {
            // The subtitle changes when the list is empty, telling the user how projects get
            // added.
            var glass = new GlassWindow(
                "คลังโครงการ",
                projects.Count > 0
                    ? "เลือกโครงการที่ต้องการ — ใช้กับไฟล์นี้ แก้ไข หรือลบออกจากคลัง"
                    : "ยังไม่มีโครงการในคลัง — บันทึกข้อมูลโครงการสักครั้งแล้วจะมารออยู่ที่นี่",
                "M3 8h18v12H3z M5 4h14v4 M9 13h6", width: 860, height: 560, owner: owner);
            glass.Window.ResizeMode = ResizeMode.NoResize;

            var list = new ListView { SelectionMode = SelectionMode.Single };
            list.Background = System.Windows.Media.Brushes.Transparent;
            list.BorderThickness = new Thickness(0);

            var view = new GridView();
            // These property names must match Row's properties, or WPF bindings fail silently and
            // the column shows blank.
            view.Columns.Add(NewColumn("รหัสโครงการ", "Code", 150));
            view.Columns.Add(NewColumn("ชื่อโครงการ", "Name", 240));
            view.Columns.Add(NewColumn("ชื่อลูกค้า", "Client", 170));
            view.Columns.Add(NewColumn("อัปเดตล่าสุด", "UpdatedAt", 140));

            // The cell presents Row.Tools directly, so each row shows its own button panel built
            // with that record's identity.
            var toolsTemplate = new FrameworkElementFactory(typeof(ContentPresenter));
            toolsTemplate.SetBinding(ContentPresenter.ContentProperty, new Binding("Tools"));
            var tools = new GridViewColumn { Header = "", Width = 84, CellTemplate = new DataTemplate { VisualTree = toolsTemplate } };
            view.Columns.Add(tools);
            list.View = view;

            foreach (var record in projects)
            {
                var row = Row.Of(record);
                row.Tools = Tools(record.ProjectIdentity, record.Values.ProjectName);
                list.Items.Add(row);
            }
            // The first row is preselected so the use button works at once.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            glass.Body = Parts.Card(list);

            var choice = new LibraryChoice(LibraryAction.Cancel, Guid.Empty);
            result = () => choice;

            // Does nothing while no Row is selected, so a double-click on empty list space leaves
            // the dialog open.
            void decide(LibraryAction action)
            {
                if (Selected(list) == Guid.Empty) return;
                choice = new LibraryChoice(action, Selected(list));
                glass.Close();
            }

            var useHere = GlassWindow.PrimaryButton("ใช้กับไฟล์นี้");
            useHere.Click += (_, _) => decide(LibraryAction.UseInThisFile);
            list.MouseDoubleClick += (_, _) => decide(LibraryAction.UseInThisFile);
            // With no projects the button is disabled, and decide would ignore it anyway.
            useHere.IsEnabled = projects.Count > 0;

            glass.SetFooter(GlassWindow.Note("เก็บไว้ที่ " + libraryFolder), useHere);
            return glass;

            // ปุ่มของแถว — ชื่อโครงการติดไปกับชื่อปุ่มสำหรับโปรแกรมอ่านหน้าจอ
            FrameworkElement Tools(Guid identity, string name)
            {
                // The click uses the identity captured for this row, not the list selection, so
                // Edit or Delete acts on the row whose button was pressed.
                Button tool(string icon, string brush, string tip, LibraryAction action)
                {
                    var button = new Button
                    {
                        Style = Arctic.Style("Kh.Button.Icon"),
                        Width = 30, Height = 30,
                        Content = Icons.Shape(icon, 15, Arctic.Brush(brush), 1.6),
                        ToolTip = tip,
                        Margin = new Thickness(2, 0, 2, 0)
                    };
                    System.Windows.Automation.AutomationProperties.SetName(button, tip + " " + name);
                    button.Click += (_, _) =>
                    {
                        choice = new LibraryChoice(action, identity);
                        glass.Close();
                    };
                    return button;
                }
                return new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        tool("M4 20h4L19 9l-4-4L4 16z M14 6l4 4", "Accent", "แก้ไข", LibraryAction.Edit),
                        tool("M5 7h14 M10 7V4h4v3 M7 7l1 13h8l1-13", "Danger", "ลบ", LibraryAction.Delete)
                    }
                };
            }
        }

        static GridViewColumn NewColumn(string header, string property, double width) => new()
        {
            Header = header,
            DisplayMemberBinding = new Binding(property),
            Width = width
        };

        /// <summary>
        /// Tools has a setter, unlike the other properties, because Build assigns it after Of
        /// creates the row.
        /// </summary>
        sealed class Row
        {
            public required Guid Identity { get; init; }
            public string Code { get; init; } = "";
            public string Name { get; init; } = "";
            public string Client { get; init; } = "";
            public string UpdatedAt { get; init; } = "";
            public FrameworkElement? Tools { get; set; }

            public static Row Of(ProjectInfoRecord record) => new()
            {
                Identity = record.ProjectIdentity,
                Code = record.Values.ProjectCode,
                Name = record.Values.ProjectName,
                Client = record.Values.ClientName,
                UpdatedAt = record.UpdatedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "—"
            };
        }

        /// <summary>
        /// Returns Guid.Empty when nothing is selected. A record whose identity is Guid.Empty would
        /// therefore count as no selection in decide.
        /// </summary>
        static Guid Selected(ListView list) => (list.SelectedItem as Row)?.Identity ?? Guid.Empty;
    }
}
