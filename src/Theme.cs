/*
 * Holds the program's fonts and colours. Body and Display build fonts from the Barlow and Barlow
 * Condensed files embedded in the assembly, each loaded once into its own PrivateFontCollection.
 * The light or dark choice is kept in a small file beside the backups under LocalApplicationData
 * and read back on the next start. Apply colours a whole control tree for the current mode: a
 * control tagged "muted" gets the muted ink, and one tagged "log" sits on the surface colour.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Xt660 {
    public static class Theme {
        static readonly FontFamily body = Load("Xt660.Barlow.ttf"), display = Load("Xt660.BarlowCondensed.ttf");
        static readonly string preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XT660", "theme.txt");

        public static bool IsDark { get; private set; }
        public static Color Ink { get { return IsDark ? Color.FromArgb(231, 235, 240) : Color.FromArgb(22, 27, 34); } }
        public static Color Muted { get { return IsDark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118); } }
        public static Color Line { get { return IsDark ? Color.FromArgb(52, 58, 66) : Color.FromArgb(216, 222, 228); } }
        public static Color Blue { get { return IsDark ? Color.FromArgb(72, 142, 255) : Color.FromArgb(0, 92, 230); } }
        internal static Color Back { get { return IsDark ? Color.FromArgb(17, 20, 24) : Color.FromArgb(247, 248, 250); } }
        internal static Color Surface { get { return IsDark ? Color.FromArgb(27, 31, 37) : Color.White; } }

        // The font data is copied to memory that is never freed, because the collection reads it
        // for as long as its fonts are used.
        static FontFamily Load(string name) {
            byte[] data;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream()) { stream.CopyTo(copy); data = copy.ToArray(); }
            IntPtr memory = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, memory, data.Length);
            PrivateFontCollection fonts = new PrivateFontCollection();
            fonts.AddMemoryFont(memory, data.Length);
            FontFamily family = fonts.Families[0];
            // libgdiplus (Mono) cannot measure a family from a private collection; there the same
            // file, installed for fontconfig as the README shows, is opened by its name.
            try { family.GetLineSpacing(FontStyle.Regular); } catch (ArgumentException) { family = new FontFamily(family.Name); }
            return family;
        }

        public static Font Body(float size) { return new Font(body, size); }
        public static Font Display(float size) { return new Font(display, size); }

        public static void LoadPreference() { SetDark(File.Exists(preference) && File.ReadAllText(preference) == "dark", false); }

        public static void SetDark(bool dark, bool persist) {
            IsDark = dark;
            if (!persist) return;
            Directory.CreateDirectory(Path.GetDirectoryName(preference));
            File.WriteAllText(preference, dark ? "dark" : "light");
        }

        public static void Apply(Control control) {
            string tag = control.Tag as string;
            control.BackColor = tag == "log" ? Surface : Back;
            control.ForeColor = tag == "muted" ? Muted : Ink;
            foreach (Control child in control.Controls) Apply(child);
            control.Invalidate();
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        // Attribute 20 asks Windows for a dark or light title bar; without the desktop window
        // manager (older Windows, Mono) the frame stays as the system draws it.
        public static void Chrome(Form form) {
            int dark = IsDark ? 1 : 0;
            try { DwmSetWindowAttribute(form.Handle, 20, ref dark, 4); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        public static Label Label(string text, float size, Color color) {
            return new Label { Text = text, Font = Body(size), ForeColor = color, AutoSize = true, UseCompatibleTextRendering = true, Tag = color == Muted ? "muted" : null };
        }
    }
}
