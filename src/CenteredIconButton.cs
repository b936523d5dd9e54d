/*
 * Paints a button by hand instead of using the system style: a rounded, bordered background, then
 * the icon and the single-line text laid out together as one horizontally centred block. Disabled
 * buttons get fixed grey fill and text colours, and a focus rectangle is drawn only when the
 * button has focus and focus cues are shown.
 */
using System.Drawing.Drawing2D;

namespace TorvaDor;

public sealed class CenteredIconButton : Button
{
    public CenteredIconButton()
    {
        // UserPaint hands all drawing to OnPaint, and the double-buffering flags stop flicker from
        // the full clear below.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        // Insets by one pixel so the 1px border is not clipped, with a 5px minimum for very small
        // buttons.
        var rect = new Rectangle(1, 1, Math.Max(5, Width - 3), Math.Max(5, Height - 3));
        using var path = UiArtwork.Round(rect, 7);
        using (var bg = new SolidBrush(Enabled ? BackColor : ColorTranslator.FromHtml("#F1F4F9"))) e.Graphics.FillPath(bg, path);
        using (var border = new Pen(FlatAppearance.BorderColor, 1f)) e.Graphics.DrawPath(border, path);
        string text = Text ?? "";
        int textWidth = TextRenderer.MeasureText(text, Font, new Size(2000, Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        int iconWidth = Image?.Width ?? 0;
        int gap = iconWidth > 0 && text.Length > 0 ? 9 : 0;
        int blockWidth = textWidth + iconWidth + gap;
        // Example: width 120, text 50, icon 16 and gap 9 give a 75px block starting at 22; a block
        // wider than the button is pinned at 8 instead.
        int startX = Math.Max(8, (Width - blockWidth) / 2);
        if (Image is not null)
        {
            int iconY = (Height - Image.Height) / 2;
            e.Graphics.DrawImage(Image, new Rectangle(startX, iconY, Image.Width, Image.Height));
        }
        int textX = startX + iconWidth + gap;
        // The text gets the space from textX to 8px before the right edge, so overlong text ends
        // in an ellipsis.
        var textRect = new Rectangle(textX, 0, Math.Max(4, Width - textX - 8), Height);
        TextRenderer.DrawText(e.Graphics, text, Font, textRect, Enabled ? ForeColor : ColorTranslator.FromHtml("#9199A9"), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rect, -4, -4));
    }
}
