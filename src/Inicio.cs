/*
 * Shows a borderless splash window laid out in 640 by 380 logical units and scaled by k. The
 * constructor loads the logo and version text from files under raiz, then starts a 30 ms timer
 * that advances fase and repaints only the bottom strip, so the gold bar slides along. Setting
 * Estado repaints the whole window at once. OnPaint redraws everything from these fields, and
 * closing stops the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CopieX {
    // Pantalla de carga: una ventana ligera mientras arranca el programa.
    internal class Inicio : Form {
        private static readonly Color Fondo = Color.FromArgb(12, 24, 41);
        private static readonly Color Fondo2 = Color.FromArgb(24, 44, 74);
        private static readonly Color Oro = Color.FromArgb(229, 167, 61);
        private static readonly Color Suave = Color.FromArgb(147, 166, 194);
        private static readonly Color Texto = Color.FromArgb(233, 239, 248);

        private readonly string version = "";
        private readonly Image logo;
        private string estado = "Iniciando…";
        private readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
        private int fase;
        private readonly float k;

        public Inicio(string raiz) {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            k = Programa.Escala();
            ClientSize = new Size((int)(640 * k), (int)(380 * k));
            ShowInTaskbar = true;
            DoubleBuffered = true;
            BackColor = Fondo;
            Text = "CopieX";
            try {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch { }
            try {
                string png = Path.Combine(raiz, "app", "static", "img", "copiex-256.png");
                // The bytes are read first so the image does not hold the file open; the
                // MemoryStream is left undisposed as the image's backing store.
                if (File.Exists(png)) logo = Image.FromStream(new MemoryStream(File.ReadAllBytes(png)));
            } catch { }
            try {
                version = "versión " + File.ReadAllText(Path.Combine(raiz, "app", "VERSION")).Trim();
            } catch { }
            reloj.Interval = 30;
            reloj.Tick += delegate {
                // Each tick moves fase 6 units and wraps at 840, so one sweep takes 140 ticks,
                // about 4.2 s; the bar's x = fase - 200 runs from -200 (off the left edge) to 634.
                fase = (fase + 6) % 840;
                // The strip is 5*k tall, enough to cover the 4-unit bar; at k = 1.5 it is 7 device
                // pixels against the bar's 6.
                Invalidate(new Rectangle(0, ClientSize.Height - (int)(5 * k), ClientSize.Width, (int)(5 * k)));
            };
            reloj.Start();
        }

        public string Estado {
            get { return estado; }
            // Update paints synchronously, so the new status shows even while the UI thread is
            // busy and not pumping messages.
            set { estado = value; Invalidate(); Update(); }
        }

        // Sombra de ventana (CS_DROPSHADOW) aunque no tenga borde.
        protected override CreateParams CreateParams {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tam);

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                int esquinasRedondas = 2;
                // The returned HRESULT is ignored, so a system that rejects attribute 33 keeps its
                // default corners.
                DwmSetWindowAttribute(Handle, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref esquinasRedondas, 4);
            } catch { }
        }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            reloj.Stop();
            base.OnFormClosed(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.ScaleTransform(k, k); // diseño en 640x380 lógicos; se dibuja en DPI completo
            int w = 640, h = 380;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var lb = new LinearGradientBrush(new Rectangle(0, 0, w, h), Fondo2, Fondo, 35f))
                g.FillRectangle(lb, 0, 0, w, h);
            // anillo de segmentos + un segmento resaltado
            using (var pg = new Pen(Color.FromArgb(30, 148, 173, 214), 7)) {
                // The 14 arcs of about 25.7° each are trimmed 3° at both ends, leaving 6° gaps;
                // starting at -90 puts a gap at the top.
                for (int i = 0; i < 14; i++)
                    g.DrawArc(pg, 380, 60, 220, 220, -90 + i * (360f / 14) + 3, 360f / 14 - 6);
            }
            // Repaints segment 13, the last one clockwise and just left of the top, in green over
            // its faint copy.
            using (var pa = new Pen(Color.FromArgb(200, 60, 199, 160), 7))
                g.DrawArc(pa, 380, 60, 220, 220, -90 + 13 * (360f / 14) + 3, 360f / 14 - 6);
            if (logo != null) g.DrawImage(logo, 450, 130, 80, 80);

            using (var titulo = new Font("Segoe UI Semibold", 44, FontStyle.Regular, GraphicsUnit.Pixel)) {
                using (var t1 = new SolidBrush(Texto))
                using (var t2 = new SolidBrush(Oro)) {
                    var sf = StringFormat.GenericTypographic;
                    g.DrawString("Copie", titulo, t1, 44f, 128f, sf);
                    // It is measured with the same typographic format, so the gold X starts 1 unit
                    // after "Copie" without default padding.
                    SizeF a = g.MeasureString("Copie", titulo, PointF.Empty, sf);
                    g.DrawString("X", titulo, t2, 44f + a.Width + 1, 128f, sf);
                }
            }
            using (var sub = new Font("Segoe UI", 15, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var sb = new SolidBrush(Suave)) {
                g.DrawString("Copias de seguridad sin pensar en ellas", sub, sb, 44, 180);
                g.DrawString(estado, sub, sb, 44, h - 46);
                SizeF vv = g.MeasureString(version, sub);
                // Right-aligned, so the text ends 24 units before the logical width.
                g.DrawString(version, sub, sb, w - 24 - vv.Width, h - 46);
                g.DrawString("ralroNo", sub, sb, 44, 205);
            }
            // barrita de actividad (avance indeterminado)
            using (var pista = new SolidBrush(Color.FromArgb(30, 255, 255, 255)))
                g.FillRectangle(pista, 0, h - 4, w, 4);
            using (var barra = new SolidBrush(Oro)) {
                // The bar is 200 wide, so at fase 0 it lies fully left of the window; the parts
                // outside are clipped.
                int x = fase - 200;
                g.FillRectangle(barra, x, h - 4, 200, 4);
            }
        }
    }
}
