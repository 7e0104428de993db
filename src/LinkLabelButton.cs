using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenriLix
{
    // A flat text button in upper case: the link bar's entries and the window's ✕ and — buttons.
    internal class LinkLabelButton : Control
    {
        private bool _hover;

        public LinkLabelButton()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = Theme.Font("Segoe UI", 9.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }

        public string Url { get; set; }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            MainForm.OpenUrl(Url);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, (Text ?? string.Empty).ToUpperInvariant(), Font, ClientRectangle, _hover ? Theme.GoldLight : Theme.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
