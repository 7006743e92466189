/*
 * Holds the shared look of the interface: a fixed colour set, the colour palette offered for
 * profiles, two fonts and a DPI scale factor. Init measures the screen DPI and makes the fonts, so
 * it has to run before FlatButton or Ask are used, since both read Small. Px turns a 96-dpi size
 * into pixels for the current screen, and the button and the text prompt lay themselves out with
 * it because the dialog turns off automatic scaling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Tandem
{
    // The colours, fonts and pieces shared by the window and the dialog
    internal static class Ui
    {
        // Colours
        public static readonly Color Bg = ColorTranslator.FromHtml("#F5F4EE");
        public static readonly Color Card = Color.White;
        public static readonly Color Border = ColorTranslator.FromHtml("#DDDAD0");
        public static readonly Color Text = ColorTranslator.FromHtml("#1F1E1D");
        public static readonly Color Muted = ColorTranslator.FromHtml("#6B6A65");
        public static readonly Color Accent = ColorTranslator.FromHtml("#C96442");
        public static readonly Color AccentHover = ColorTranslator.FromHtml("#B5573A");
        public static readonly Color Green = ColorTranslator.FromHtml("#2E9E5B");
        public static readonly Color Idle = ColorTranslator.FromHtml("#C4C1B7");

        // The title-bar highlight colours offered for a profile
        public static readonly KeyValuePair<string, string>[] Palette = new[]
        {
            new KeyValuePair<string, string>("Orange", "#E8713A"),
            new KeyValuePair<string, string>("Blue", "#2F7DEB"),
            new KeyValuePair<string, string>("Green", "#2E9E5B"),
            new KeyValuePair<string, string>("Purple", "#8B5CF6"),
            new KeyValuePair<string, string>("Pink", "#E0559A"),
            new KeyValuePair<string, string>("Yellow", "#E0A100"),
        };

        // Sizes are written at 96 dpi and multiplied by this, measured from the screen's dpi.
        public static float Scale = 1f;

        /// <summary>
        /// Both fonts stay null until Init runs.
        /// </summary>
        public static Font Small;       // secondary text and button labels
        public static Font NameFont;    // profile names and section headings

        public static void Init()
        {
            // A Graphics for a zero window handle measures the whole screen.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 144 dpi this gives 1.5, so Px(32) is 48 pixels.
                Scale = g.DpiX / 96f;
            }
            Small = new Font("Segoe UI", 9f);
            NameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        }

        public static int Px(double n)
        {
            // Math.Round uses banker's rounding, so at Scale 1 a value of 2.5 gives 2 and 3.5
            // gives 4.
            return (int)Math.Round(n * Scale);
        }

        public static Button FlatButton(string text, int width, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            // Only the height is scaled here, so callers pass a width already run through Px.
            b.Size = new Size(width, Px(32));
            b.FlatStyle = FlatStyle.Flat;
            b.Font = Small;
            b.Cursor = Cursors.Hand;
            // Without this the visual-style background would hide BackColor.
            b.UseVisualStyleBackColor = false;
            if (primary)
            {
                b.BackColor = Accent;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = AccentHover;
                b.FlatAppearance.MouseDownBackColor = AccentHover;
            }
            else
            {
                b.BackColor = Card;
                b.ForeColor = Text;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = Border;
                b.FlatAppearance.MouseOverBackColor = Bg;
            }
            return b;
        }

        // Returns the trimmed text, or null on cancel.
        public static string Ask(IWin32Window owner, string title, string message, string value)
        {
            using (Form dlg = new Form())
            {
                dlg.Text = title;
                dlg.Font = Small;
                dlg.BackColor = Bg;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                // Sizes below are already scaled with Px, so automatic scaling would scale them
                // twice.
                dlg.AutoScaleMode = AutoScaleMode.None;

                Label label = new Label();
                label.Text = message;
                label.ForeColor = Text;
                label.Location = new Point(Px(16), Px(14));
                label.MaximumSize = new Size(Px(368), 0);
                label.AutoSize = true;

                TextBox box = new TextBox();
                box.Text = value ?? "";
                // The 31-character limit matches the longest name that Store accepts.
                box.MaxLength = 31;
                box.Width = Px(368);

                Button ok = FlatButton("OK", Px(88), true);
                Button cancel = FlatButton("Cancel", Px(88), false);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;

                dlg.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // The box sits under the label as the label's text wraps, and the buttons are
                // right-aligned with it: Cancel's right edge meets the box's, and OK sits 8 scaled
                // pixels to its left.
                box.Location = new Point(Px(16), label.Bottom + Px(10));
                cancel.Location = new Point(Px(16) + box.Width - cancel.Width, box.Bottom + Px(14));
                ok.Location = new Point(cancel.Left - Px(8) - ok.Width, cancel.Top);
                // A width of 400 fits the 368-pixel box with 16 pixels of margin on each side.
                dlg.ClientSize = new Size(Px(400), ok.Bottom + Px(14));
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                box.SelectAll();
                // Closing the dialog any way other than OK, including the title-bar close button,
                // returns null like Cancel.
                if (dlg.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                return box.Text.Trim();
            }
        }
    }
}
