/*
 * A text element holds a string with its font, brush and layout flags; each setter changes one
 * setting and returns the same item, so calls can be chained.
 */
using System.Drawing;

namespace WindowsFormsApplication1
{
    class PrintItemText : PrintItem
    {
        public bool centerposition = false;
        public bool laggestpossble = false;
        public bool centertextinsize = false;
        public string text;
        public Font font = SystemFonts.DefaultFont;
        public Brush brush = new SolidBrush(Color.Black);
        /// <summary>
        /// Defaults to false like the other flags.
        /// </summary>
        public bool enablenewline;

        /// <summary>
        /// Without a size argument, size stays zero.
        /// </summary>
        public PrintItemText(string text, PointF position) : base(PrintItemType.TEXT, position)
        {
            this.text = text;
        }

        public PrintItemText(string text, PointF position, SizeF size) : base(PrintItemType.TEXT, position, size)
        {
            this.text = text;
        }

        public PrintItemText setfontsize(float fontsize)
        {
            // Keeps the family name and style and changes only the size.
            this.font = new Font(this.font.Name, fontsize, this.font.Style);
            return this;
        }
        public PrintItemText setfontsytle(FontStyle fontstyle)
        {
            // Replaces the style rather than adding to it: setting Bold on an italic font gives
            // plain Bold.
            this.font = new Font(this.font, fontstyle);
            return this;
        }
        //调整字体
        internal PrintItemText setfont(string fontname, float fontsize)
        {
            // Builds a regular-style font, so any style set earlier is dropped.
            this.font = new Font(fontname, fontsize);
            return this;
        }
        internal PrintItemText setfont(Font font)
        {
            // Stores the given Font object itself rather than building a new one.
            this.font = font;
            return this;
        }
        public PrintItemText setlaggestpossble(bool l)
        {
            this.laggestpossble = l;
            return this;
        }
        public PrintItemText setcentertextinsize(bool c)
        {
            this.centertextinsize = c;
            return this;
        }
    }
}
