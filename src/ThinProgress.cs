/*
 * Draws a five-pixel bar whose filled share tracks a percentage. Setting Value clamps it to 0–100
 * and repaints, and painting fills the whole track before overlaying the filled part.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Xt660 {
    public sealed class ThinProgress : Control {
        private int value;

        public ThinProgress() {
            DoubleBuffered = true;
            Height = 5;
            AccessibleName = "Operation progress";
        }

        public int Value {
            get { return value; }
            set {
                this.value = Math.Max(0, Math.Min(100, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            using (SolidBrush track = new SolidBrush(Theme.Line))
                e.Graphics.FillRectangle(track, 0, 0, Width, Height);
            // Float division keeps partial pixels: a Width of 200 and a Value of 37 give a
            // 74-pixel fill.
            using (SolidBrush fill = new SolidBrush(Theme.Blue))
                e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100f, Height);
        }
    }
}
