/*
 * Builds a dark navigation sidebar for a WinForms window, plus a sign-in button that draws its own
 * small avatar. BrandRail is a panel that paints a logo tile, wordmark, dividers and server text,
 * and stacks owner-drawn RailButtons in OnLayout. Setting BrandRail.Compact re-runs layout and
 * passes the flag to every button, which then hides its label and centres its icon. ProfileButton
 * redraws and swaps its avatar bitmap each time SetAccount is called, and disposes the bitmap it
 * replaces.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BridaRel
{
internal sealed class ProfileButton : Button
{
    /// <summary>
    /// Bitmap currently assigned to Image; this button owns it, so it can be disposed when replaced
    /// or when the button is disposed.
    /// </summary>
    private Image avatar;
    internal ProfileButton()
    {
        AutoSize = true;
        MinimumSize = new Size(0, 36);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Ui.Border;
        FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 243, 255);
        Padding = new Padding(6, 2, 8, 2);
        BackColor = Color.White;
        ForeColor = Ui.Ink;
        Font = new Font("Segoe UI Semibold", 10f);
        Cursor = Cursors.Hand;
        TextImageRelation = TextImageRelation.ImageBeforeText;
        // Starts signed out: an empty email selects the "Iniciar sesión" text and the outline
        // icon.
        SetAccount("");
    }

    /// <summary>
    /// Null or empty email means signed out. Draws a new 24x24 bitmap: a filled circle, then either
    /// the email's first letter in white or a head-and-shoulders outline.
    /// </summary>
    internal void SetAccount(string email)
    {
        bool signedIn = !string.IsNullOrEmpty(email);
        Text = signedIn ? "Mi cuenta" : "Iniciar sesión";
        AccessibleName = signedIn ? "Mi cuenta, " + email : Text;
        Bitmap next = new Bitmap(24, 24);
        using (Graphics g = Graphics.FromImage(next))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush fill = new SolidBrush(signedIn ? Ui.Accent : Color.FromArgb(231, 237, 255)))
                g.FillEllipse(fill, 0, 0, 23, 23);
            if (signedIn)
            {
                // GetNextTextElement returns the first whole text element, so a surrogate pair or
                // combining sequence is not split. For example, "ana@x" gives "A".
                string initial = System.Globalization.StringInfo
                    .GetNextTextElement(email).ToUpperInvariant();
                TextRenderer.DrawText(g, initial, Font,
                    new Rectangle(0, 0, 24, 24), Color.White,
                    TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.NoPadding);
            }
            else using (Pen line = new Pen(Ui.Accent, 1.5f))
            {
                // Head circle and shoulder arc, in the bitmap's 24-pixel coordinates.
                g.DrawEllipse(line, 9f, 5f, 5.5f, 5.5f);
                g.DrawArc(line, 5.5f, 13f, 12.5f, 10f, 190f, 160f);
            }
        }
        // The new image is assigned before the old one is disposed, so Image never points at a
        // disposed bitmap.
        Image = next;
        if (avatar != null) avatar.Dispose();
        avatar = next;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && avatar != null)
        {
            // Image is cleared first so the base button cannot paint the bitmap after it is
            // disposed.
            Image = null;
            avatar.Dispose();
            avatar = null;
        }
        base.Dispose(disposing);
    }
}

/// <summary>One navigation button in the rail.</summary>
internal sealed class RailButton : Button
{
    /// <summary>
    /// Chooses the icon drawn in OnPaint: Server gets sliders and Recent a clock. Assist gets a
    /// monitor with a down arrow, and any other value gets a monitor with a diagonal arrow.
    /// </summary>
    private readonly NavItem item;
    private bool hovered, selected, compact;
    public bool Selected
    {
        get { return selected; }
        // Selection is also exposed to accessibility tools through AccessibleDescription, and the
        // button repaints.
        set { selected = value; AccessibleDescription = selected ? "Sección actual" : ""; Invalidate(); }
    }
    /// <summary>
    /// Write-only; when true, OnPaint centres the icon and skips the label.
    /// </summary>
    public bool Compact { set { compact = value; Invalidate(); } }

    public RailButton(string caption, NavItem item)
    {
        this.item = item;
        Text = AccessibleName = caption;
        ForeColor = Color.White; BackColor = Ui.Navy;
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Font = new Font("Segoe UI Semibold", 10f);
        Cursor = Cursors.Hand;
        // Layout depends on Width, so resizing repaints the whole button; double buffering avoids
        // flicker.
        DoubleBuffered = true; ResizeRedraw = true;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e); hovered = true; Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e); hovered = false; Invalidate();
    }
    /// <summary>
    /// Replaces the standard button drawing. It clears to navy, fills a rounded highlight when
    /// selected or hovered (selected is lighter), then draws a 22-unit icon, the label and any
    /// focus cue.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Ui.Navy);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // At 144 DPI the scale is 1.5, so the icon becomes 33 px and the label starts at 67 px.
        float scale = g.DpiX / 96f;
        Color line = selected || hovered ? Color.White : Color.FromArgb(208, 219, 237);
        if (selected || hovered)
        {
            using (GraphicsPath tag = Ui.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 8 * scale))
            using (SolidBrush fill = new SolidBrush(selected ?
                Color.FromArgb(45, 70, 119) : Color.FromArgb(34, 52, 86)))
                g.FillPath(fill, tag);
        }
        GraphicsState state = g.Save();
        // Compact mode centres the icon horizontally (a 60 px button at scale 1 gives x = 19);
        // otherwise it sits 12 logical px from the left. It is always centred vertically.
        g.TranslateTransform(compact ? (Width - 22 * scale) / 2f : 12 * scale,
            (Height - 22 * scale) / 2f);
        // From here the icon coordinates are in 22x22 logical units, and the 1.7 pen width scales
        // with them.
        g.ScaleTransform(scale, scale);
        using (Pen stroke = new Pen(selected ? Color.FromArgb(173, 240, 212) : line, 1.7f))
        {
            stroke.EndCap = stroke.StartCap = LineCap.Round;
            stroke.LineJoin = LineJoin.Round;
            // Three slider lines at y 5, 11 and 17; the middle knob sits at x 14 and the others at
            // x 7.
            if (item == NavItem.Server) for (int y = 5; y <= 17; y += 6)
            {
                g.DrawLine(stroke, 2, y, 20, y);
                float knob = y == 11 ? 14 : 7;
                // Each knob is filled with navy before it is outlined, so the slider line does not
                // show through it.
                using (SolidBrush punch = new SolidBrush(Ui.Navy))
                    g.FillEllipse(punch, knob - 2, y - 2, 4, 4);
                g.DrawEllipse(stroke, knob - 2, y - 2, 4, 4);
            }
            else if (item == NavItem.Recent)
            {
                g.DrawEllipse(stroke, 2, 2, 17, 17);
                // Clock hands from the centre: one up, one toward the lower right.
                g.DrawLines(stroke, new[] { new Point(10, 5), new Point(10, 11), new Point(14, 13) });
            }
            else
            {
                using (GraphicsPath monitor = Ui.Rounded(new RectangleF(1, 3, 18, 13), 2))
                    g.DrawPath(stroke, monitor);
                g.DrawLine(stroke, 10, 16, 10, 19); g.DrawLine(stroke, 6, 19, 14, 19);
                // Assist gets a down arrow into the screen; the other case gets an arrow pointing
                // up and right.
                if (item == NavItem.Assist)
                {
                    g.DrawLine(stroke, 10, 6, 10, 12);
                    g.DrawLines(stroke, new[] { new Point(7, 9), new Point(10, 12), new Point(13, 9) });
                }
                else
                {
                    g.DrawLines(stroke, new[] { new Point(7, 12), new Point(13, 6), new Point(13, 10) });
                    g.DrawLine(stroke, 9, 6, 13, 6);
                }
            }
        }
        // Restores pixel coordinates so the label and focus rectangle are not scaled twice.
        g.Restore(state);
        if (!compact)
        {
            // The label starts after the icon area at 45 logical px; EndEllipsis shortens text
            // that does not fit.
            int textLeft = (int)(45 * scale);
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(textLeft, 0, Width - textLeft - 3, Height), line,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.VerticalCenter);
        }
        // Drawn only when keyboard focus cues are on, inset 4 px inside the button.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -4, -4), line, Ui.Navy);
    }
}

/// <summary>
/// Sidebar panel that owns the navigation buttons and paints the logo, wordmark, server endpoint
/// text and dividers.
/// </summary>
internal sealed class BrandRail : Panel
{
    /// <summary>
    /// Settings stays null unless server settings are allowed, so layout and painting check it
    /// before use.
    /// </summary>
    public readonly RailButton Assist, Receive, Recent, Settings;
    private readonly ToolTip tips = new ToolTip();
    private readonly Font wordmark = new Font("Segoe UI", 24f, FontStyle.Bold);
    private readonly Font endpointFont = new Font("Segoe UI", 9f);
    private bool compact;
    private string server;
    /// <summary>
    /// Ignores repeated values; a real change re-runs OnLayout and repaints the logo and dividers.
    /// </summary>
    public bool Compact
    {
        set
        {
            if (compact == value) return;
            compact = value; PerformLayout(); Invalidate();
        }
    }
    /// <summary>
    /// The value is stored for the text drawn under Settings in wide mode and is appended to the
    /// Settings tooltip.
    /// </summary>
    public string Server { set { server = value; tips.SetToolTip(Settings, Settings.Text + " · " + value); Invalidate(); } }

    public BrandRail(bool allowServerSettings)
    {
        Receive = new RailButton("Recibir asistencia", NavItem.Receive) { Name = "NavReceive" };
        Assist = new RailButton("Asistir a un equipo", NavItem.Assist) { Name = "NavAssist" };
        Recent = new RailButton("Recientes", NavItem.Recent) { Name = "NavRecent" };
        Dock = DockStyle.Fill; DoubleBuffered = true; ResizeRedraw = true;
        BackColor = Ui.Navy; Margin = Padding.Empty;
        // Settings is not in this loop, so its tooltip comes only from the Server setter.
        foreach (RailButton button in new[] { Assist, Receive, Recent })
        {
            Controls.Add(button);
            tips.SetToolTip(button, button.Text);
        }
        if (allowServerSettings)
        {
            Settings = new RailButton("Configurar servidor", NavItem.Server) { Name = "NavServer" };
            Controls.Add(Settings);
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Layout can fire before the constructor assigns the buttons; it does nothing until all
        // three exist.
        if (Receive == null || Assist == null || Recent == null) return;
        // Scale comes from font height, not DPI. With Font.Height 34 the scale is 2, so the inset
        // is 24 (16 compact) and buttons are 84 px tall.
        float scale = Font.Height / 17f;
        int inset = (int)((compact ? 8 : 12) * scale);
        int buttonHeight = (int)(42 * scale);
        int width = Math.Max(1, Width - inset * 2);
        // Buttons stack from 105 logical px with 5 px gaps. At scale 1, Assist spans 105–147,
        // Receive 152–194 and Recent 199–241.
        Assist.SetBounds(inset, (int)(105 * scale), width, buttonHeight);
        Receive.SetBounds(inset, Assist.Bottom + (int)(5 * scale), width, buttonHeight);
        Recent.SetBounds(inset, Receive.Bottom + (int)(5 * scale), width, buttonHeight);
        Receive.Compact = Assist.Compact = Recent.Compact = compact;
        if (Settings != null)
        {
            // Fixed from the bottom edge, so it stays put while the window grows.
            Settings.SetBounds(inset, Height - (int)((compact ? 57 : 82) * scale),
                width, buttonHeight);
            // Settings follows the compact flag like the other buttons.
            Settings.Compact = compact;
        }
    }

    /// <summary>
    /// Unlike layout, painting scales by DPI. It draws the logo tile, the wordmark and server text
    /// in wide mode, and the dividers.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        float scale = g.DpiX / 96f;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        GraphicsState state = g.Save();
        // The logo is drawn in 40-unit coordinates and scaled to mark; compact at 96 DPI gives a
        // factor of 33/40 = 0.825.
        float mark = (compact ? 33 : 40) * scale;
        g.TranslateTransform(compact ? (Width - mark) / 2f : 22 * scale, 26 * scale);
        g.ScaleTransform(mark / 40f, mark / 40f);
        using (GraphicsPath tile = Ui.Rounded(new RectangleF(0, 0, 40, 40), 12))
        using (SolidBrush fill = new SolidBrush(Ui.Accent))
            g.FillPath(fill, tile);
        using (Pen stroke = new Pen(Color.White, 3.4f))
        {
            stroke.EndCap = stroke.StartCap = LineCap.Round;
            using (GraphicsPath galnelix = new GraphicsPath())
            {
                // Two open figures of lines and arcs traced in white, followed by a coloured
                // diagonal stroke.
                galnelix.AddLine(22, 11, 17, 11); galnelix.AddArc(10, 11, 14, 14, 270, -180);
                galnelix.AddLine(17, 25, 20, 25);
                galnelix.StartFigure(); galnelix.AddLine(18, 29, 23, 29);
                galnelix.AddArc(16, 15, 14, 14, 90, -180);
                galnelix.AddLine(23, 15, 20, 15);
                g.DrawPath(stroke, galnelix);
            }
            // The same pen is reused for the accent stroke across the middle of the tile.
            stroke.Color = Color.FromArgb(152, 240, 204);
            g.DrawLine(stroke, 15, 23, 25, 17);
        }
        g.Restore(state);
        if (!compact)
        {
            // The wordmark sits to the right of the tile, limited to half the panel width.
            TextRenderer.DrawText(g, "galnelix", wordmark,
                new Rectangle((int)(69 * scale), (int)(18 * scale), Width / 2, (int)(52 * scale)),
                Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (Settings != null)
            {
                int inset = (int)(24 * scale);
                // Shown 4 logical px below Settings on a single line; a null server draws as empty
                // text.
                TextRenderer.DrawText(g, server ?? "", endpointFont,
                    new Rectangle(inset, Settings.Bottom + (int)(4 * scale),
                        Math.Max(1, Width - 2 * inset), (int)(22 * scale)),
                    Color.FromArgb(174, 191, 215), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }
        using (Pen divider = new Pen(Color.FromArgb(52, 69, 96)))
        {
            int inset = (int)((compact ? 12 : 22) * scale);
            // One divider at 85 logical px under the logo, and one 12 px above Settings when it
            // exists.
            g.DrawLine(divider, inset, (int)(85 * scale), Width - inset, (int)(85 * scale));
            if (Settings != null) g.DrawLine(divider, inset,
                Settings.Top - (int)(12 * scale), Width - inset, Settings.Top - (int)(12 * scale));
        }
    }

    /// <summary>
    /// Disposes the fonts and tooltip this panel created; child buttons are disposed by the base
    /// through Controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            wordmark.Dispose();
            endpointFont.Dispose();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
