using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SapAddOnsLauncher
{
    /// <summary>
    /// Modal yes/no-style prompt whose buttons carry explicit return values —
    /// the shape needed for "Skip / Update now / Cancel", which the MessageBox
    /// chooser family can't express.
    /// </summary>
    internal sealed class AskDialog : Form
    {
        // First-listed button receives the initial focus.
        public static string Ask(IWin32Window owner, string title, string heading, string text,
                                 string cancelValue, params (string Label, string Value)[] buttons)
        {
            using (var dlg = new AskDialog(title, heading, text, buttons, cancelValue))
            {
                dlg.ShowDialog(owner);
                // ShowDialog blocks until Close, so _answer already holds the final choice;
                // DialogResult is never consulted.
                return dlg._answer;
            }
        }

        private string _answer;

        // Mono's Windows Forms lacks Control.LogicalToDeviceUnits; Dpi.Scale calls it on Windows.
        new int LogicalToDeviceUnits(int value) { return Dpi.Scale(this, value); }

        private AskDialog(string title, string heading, string text,
                          (string Label, string Value)[] buttons, string cancelValue)
        {
            // Preset so that closing from the title bar or with Alt+F4, which never runs a button
            // handler, returns cancelValue.
            _answer = cancelValue;
            Text = title;
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;   // everything below is pre-scaled once
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Because auto-scaling is off, sizes are converted by hand; 420 logical pixels become
            // 630 at 144 DPI.
            int textWidth = LogicalToDeviceUnits(420);

            var layout = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true,
                Padding = new Padding(LogicalToDeviceUnits(18)),
                Dock = DockStyle.Fill
            };
            // A width limit with height 0 makes the label wrap at textWidth and grow only
            // downward.
            layout.Controls.Add(new Label
            {
                Text = heading, AutoSize = true, MaximumSize = new Size(textWidth, 0),
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8))
            });
            layout.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(textWidth, 0),
                Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(14))
            });

            // Buttons right-aligned, in listed order from left to right.
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false,
                Margin = new Padding(0)
            };
            // RightToLeft flow places the first-added control at the right edge, so adding C, B, A
            // displays A, B, C from left to right.
            foreach (var (label, value) in buttons.Reverse())
            {
                var btn = new Button
                {
                    Text = label, AutoSize = true, MinimumSize = new Size(LogicalToDeviceUnits(96), 0),
                    Padding = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(2), LogicalToDeviceUnits(6), LogicalToDeviceUnits(2))
                };
                btn.Click += (_, _) => { _answer = value; Close(); };
                row.Controls.Add(btn);
                // Escape clicks this button, so _answer is set the same way as a mouse click. If
                // several buttons share cancelValue, the first-listed one wins because it is
                // assigned last.
                if (value == cancelValue) CancelButton = btn;
            }
            // Focus the first-listed button (added last, so the last control
            // in the row) once shown.

            layout.Controls.Add(row);
            Controls.Add(layout);
            // Focus only works once the form is visible. The last control is the first-listed
            // button because the buttons were added in reverse.
            Shown += (_, _) => row.Controls[row.Controls.Count - 1].Focus();
        }
    }
}
