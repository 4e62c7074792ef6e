/*
 * Two modal dialogs for project header data: one shows each conflicting field's stored value
 * beside its model value and returns which side to keep, and the other lays out one label and text
 * box per field and returns the edited values or null. Both start from NewWindow, which fits the
 * window's height to its content up to 780, and wrap their body in Scroll, which caps it at 560 so
 * long content scrolls. Button handlers write the outcome into a captured local and close the
 * window, and the caller reads that local after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Obtalix.Core.ProjectInfo;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui
{
    /// <summary>ไต่สวนเมื่อค่าที่บันทึกไว้กับค่าในโมเดลไม่ตรงกัน — ไม่เดา ไม่เขียนทับเงียบ</summary>
    public static class ProjectInfoDialog
    {
        /// <summary>
        /// The dialog is shown even when conflicts is empty, with an empty body, so the caller
        /// decides whether to ask at all.
        /// </summary>
        public static ConflictChoice AskWhichSide(IReadOnlyList<FieldComparison> conflicts, nint owner)
        {
            var glass = NewWindow("ข้อมูลโครงการไม่ตรงกัน", "ค่าที่บันทึกไว้กับค่าที่อยู่ในโมเดลต่างกัน จะใช้ค่าชุดไหน", owner, width: 600);
            // Sets the header icon brush in this window's own resources, so only this dialog uses
            // the warning colour.
            glass.Window.Resources["Kh.HeaderIcon"] = Arctic.Brush("Warning");

            var stack = new StackPanel();
            foreach (var c in conflicts)
            {
                // The bottom margin of 14 separates one field's group from the next.
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                row.Children.Add(new TextBlock
                {
                    Text = ProjectInfoFields.DisplayName(c.Field),
                    FontWeight = FontWeights.Medium,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                row.Children.Add(Pair("ค่าที่บันทึกไว้", c.StoredValue));
                row.Children.Add(Pair("ค่าในโมเดล", c.ModelValue));
                stack.Children.Add(row);
            }
            glass.Body = Scroll(stack);

            // Cancel is the starting value, so closing the window any way other than the two use
            // buttons returns Cancel.
            var choice = ConflictChoice.Cancel;
            var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
            cancel.Click += (_, _) => { choice = ConflictChoice.Cancel; glass.Close(); };
            var useModel = GlassWindow.SecondaryButton("ใช้ค่าในโมเดล");
            useModel.Click += (_, _) => { choice = ConflictChoice.UseModel; glass.Close(); };
            var useStored = GlassWindow.PrimaryButton("ใช้ค่าที่บันทึกไว้");
            useStored.Click += (_, _) => { choice = ConflictChoice.UseStored; glass.Close(); };

            // Unlike the edit dialog, this footer passes null where the edit dialog passes a note.
            glass.SetFooter(null, cancel, useModel, useStored);
            glass.Window.ShowDialog();
            return choice;
        }

        /// <summary>แก้ไขเพิ่ม/แก้โดยตรง — null หมายถึงยกเลิก</summary>
        public static ProjectInfoValues? Edit(ProjectInfoValues initial, nint owner)
        {
            // The result delegate is only read after ShowDialog returns, when a click handler may
            // have set it.
            var glass = BuildEdit(initial, owner, out var result);
            glass.Window.ShowDialog();
            return result();
        }

        /// <summary>
        /// Builds the window without showing it. Each field in ProjectInfoFields.All gets grid row
        /// i, with its label in column 0 and its box in column 1. The out delegate reads the
        /// captured value when called, so it must be called after the window closes.
        /// </summary>
        internal static GlassWindow BuildEdit(ProjectInfoValues initial, nint owner, out Func<ProjectInfoValues?> result)
        {
            var glass = NewWindow("ข้อมูลโครงการ", "หัวโครงการที่ titleblock อ่าน · บันทึกลงพารามิเตอร์ของ Revit และคลังโครงการของเครื่องนี้", owner, width: 680);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var boxes = new Dictionary<ProjectInfoField, TextBox>();

            for (var i = 0; i < ProjectInfoFields.All.Count; i++)
            {
                var field = ProjectInfoFields.All[i];
                var multi = ProjectInfoFields.IsMultiLine(field);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = ProjectInfoFields.DisplayName(field),
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(0, 5, 16, 5),
                    VerticalAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center
                };
                // A top-aligned label for a multi-line field gets a top margin of 14 instead of 5,
                // which puts it level with the first text line. That line sits below the box's own
                // 5 top margin plus its 8 top padding.
                if (multi) label.Margin = new Thickness(0, 14, 16, 5);    // ยื่นลงตรงหัวช่องใส่
                Grid.SetRow(label, i);
                grid.Children.Add(label);

                // Multi-line boxes accept Enter, wrap, start 76 tall and scroll. Single-line boxes
                // stay 38 tall, with the text centred vertically.
                var box = new TextBox
                {
                    Text = initial.Get(field),
                    Margin = new Thickness(0, 5, 0, 5),
                    MinWidth = 360,
                    AcceptsReturn = multi,
                    TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MinHeight = multi ? 76 : 38,
                    Padding = multi ? new Thickness(10, 8, 10, 8) : new Thickness(10, 0, 10, 0),
                    VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                    VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center
                };

                Grid.SetRow(box, i);
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
                // If All listed a field twice, the later box would replace the earlier one here,
                // and only its text would be saved.
                boxes[field] = box;
            }

            glass.Body = Scroll(grid);
            // chosen stays null unless Save is clicked, so Cancel, Escape or closing the window
            // all make Edit return null.
            ProjectInfoValues? chosen = null;
            result = () => chosen;

            var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
            cancel.Click += (_, _) => { chosen = null; glass.Close(); };
            var ok = GlassWindow.PrimaryButton("บันทึก");
            ok.Click += (_, _) =>
            {
                // Folding With over the boxes starting from initial keeps every value that has no
                // box. The null-coalesce turns missing text into an empty string.
                var values = initial;
                foreach (var (field, box) in boxes)
                    values = values.With(field, box.Text ?? "");
                chosen = values;
                glass.Close();
            };

            glass.SetFooter(GlassWindow.Note("Ctrl+Z ครั้งเดียวย้อนการบันทึกลงโมเดลได้หมด"), cancel, ok);
            return glass;
        }

        static TextBlock Pair(string label, string value) => new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 2, 0, 0),
            Inlines =
            {
                new Run(label + ": ") { Foreground = Arctic.Brush("Muted") },
                new Run(value)
            }
        };

        static ScrollViewer Scroll(UIElement content) => new()
        {
            Content = content,
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        static GlassWindow NewWindow(string title, string purpose, nint owner, double width)
        {
            // The height of 400 passed here is overridden just below, where the height is set to
            // follow the content.
            var glass = new GlassWindow(title, purpose, "M5 3h14v18H5z M9 8h6 M9 12h6 M9 16h3", width: width, height: 400, owner: owner);
            var window = glass.Window;
            window.ResizeMode = ResizeMode.NoResize;          // ไม่ให้ลากขยาย ลดพื้นเปล่า
            window.SizeToContent = SizeToContent.Height;       // ความสูงพอดีเนื้อหา
            // NaN clears the fixed height so SizeToContent can work, and a MinHeight of 0 lets a
            // short dialog shrink to fit.
            window.Height = double.NaN;
            window.MinHeight = 0;
            window.MaxHeight = 780;                            // เกินนี้จอเล็กจะล้น — ให้ Body ค่อยเลื่อน
            return glass;
        }
    }
}
