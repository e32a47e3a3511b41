/*
 * Draws the ECU connector of each code family from the embedded Connections.json: a heading, then
 * the family's slots in two rows, each slot a box with its label. PinData is what
 * JavaScriptSerializer fills from that file, so its field names match the JSON keys exactly.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Xt660 {
    public class PinData {
        public Dictionary<string, Connector> families;
        public class Connector { public string[] slots; }
    }

    public sealed class PinoutPage : Control {
        readonly PinData pins;

        public PinoutPage() {
            DoubleBuffered = true;
            AccessibleName = "Pinouts page";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Xt660.Connections.json"))
            using (StreamReader reader = new StreamReader(stream))
                pins = new JavaScriptSerializer().Deserialize<PinData>(reader.ReadToEnd());
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            int top = 24;
            using (Font heading = Theme.Display(18)) using (Font label = Theme.Body(10))
            using (SolidBrush ink = new SolidBrush(Theme.Ink))
            using (SolidBrush surface = new SolidBrush(Theme.Surface)) using (Pen line = new Pen(Theme.Line))
            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                foreach (KeyValuePair<string, PinData.Connector> family in pins.families) {
                    string[] slots = family.Value.slots;
                    g.DrawString(family.Key.ToUpperInvariant() + " ECU · " + slots.Length + " SLOTS", heading, ink, 0, top);
                    // Slots fill the top row first, so slot k of n sits in column k mod ceil(n/2).
                    int columns = (slots.Length + 1) / 2, width = (Width - 8) / columns;
                    for (int k = 0; k < slots.Length; k++) {
                        Rectangle box = new Rectangle(k % columns * width, top + 40 + k / columns * 52, width - 6, 46);
                        g.FillRectangle(surface, box);
                        g.DrawRectangle(line, box);
                        g.DrawString(slots[k], label, ink, box, centre);
                    }
                    top += 180;
                }
            }
        }
    }
}
