/*
 * Builds WinForms controls that share one dark palette with gold accents, so every screen gets the
 * same look. The static colour fields hold the palette, and the factory methods read them. The
 * three button factories all start from BaseButton, which sets the size, flat style and font, and
 * then each one applies its own fill, text colour and hover and pressed shades. Each call returns
 * a new, unparented control, and the caller places it on a form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Peldevik.RfidProgrammer
{
    internal static class UiTheme
    {
        /// <summary>
        /// The palette is static and read-only, so every control built here and any other code
        /// reading these fields use the same values.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(16, 18, 21);
        public static readonly Color Surface = Color.FromArgb(28, 31, 36);
        public static readonly Color SurfaceRaised = Color.FromArgb(39, 43, 49);
        public static readonly Color Ink = Color.FromArgb(246, 247, 249);
        public static readonly Color Muted = Color.FromArgb(164, 171, 181);
        public static readonly Color Gold = Color.FromArgb(197, 157, 74);
        public static readonly Color GoldDark = Color.FromArgb(120, 89, 32);
        public static readonly Color Green = Color.FromArgb(34, 171, 111);
        public static readonly Color Red = Color.FromArgb(223, 62, 68);
        public static readonly Color Border = Color.FromArgb(65, 70, 79);
        public static readonly Color LogBackground = Color.FromArgb(10, 11, 13);

        /// <summary>
        /// The main action button has a gold fill and near-black text with no border; hover turns
        /// it a lighter gold and pressing it shows GoldDark.
        /// </summary>
        public static Button PrimaryButton(string text, int width)
        {
            var button = BaseButton(text, width);
            button.BackColor = Gold;
            button.ForeColor = Color.FromArgb(18, 18, 18);
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(218, 181, 99);
            button.FlatAppearance.MouseDownBackColor = GoldDark;
            return button;
        }

        /// <summary>
        /// A neutral button on the raised surface colour, and the only one with a visible one-pixel
        /// border.
        /// </summary>
        public static Button SecondaryButton(string text, int width)
        {
            var button = BaseButton(text, width);
            button.BackColor = SurfaceRaised;
            button.ForeColor = Ink;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 55, 63);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(58, 62, 70);
            return button;
        }

        /// <summary>
        /// The destructive-action variant has white text on Red, with a brighter red on hover and a
        /// darker red when pressed.
        /// </summary>
        public static Button DangerButton(string text, int width)
        {
            var button = BaseButton(text, width);
            button.BackColor = Red;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 79, 84);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(172, 40, 46);
            return button;
        }

        /// <summary>
        /// FlatStyle.Flat is what makes the FlatAppearance settings in the callers apply. Setting
        /// UseVisualStyleBackColor to false lets the BackColor they assign override the system
        /// style. The height is fixed at 36, and only the width varies.
        /// </summary>
        private static Button BaseButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 9),
                Margin = new Padding(4),
                UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// The text is upper-cased with the invariant culture, so the result does not depend on the
        /// user's locale; a null text would throw here.
        /// </summary>
        public static Label Caption(string text)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                AutoSize = true,
                ForeColor = Muted,
                Font = new Font("Segoe UI Semibold", 7.5f),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// The monospaced Consolas font keeps typed identifiers aligned; the default value gives an
        /// empty box.
        /// </summary>
        public static TextBox Input(string value = "")
        {
            return new TextBox
            {
                Text = value,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SurfaceRaised,
                ForeColor = Ink,
                Font = new Font("Consolas", 10.5f),
                Height = 31
            };
        }

        /// <summary>
        /// Card panels give each group an 18-pixel inner margin on all sides.
        /// </summary>
        public static Panel Card()
        {
            return new Panel
            {
                BackColor = Surface,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(18)
            };
        }
    }
}
