/*
 * Describes one element of a printed page by its kind, position and optional size; subclasses add
 * each kind's content.
 */
using System.Drawing;

namespace WindowsFormsApplication1
{
    class PrintItem
    {
        /// <summary>
        /// One shared page-break marker, so every page break in a list can be this same object.
        /// </summary>
        public static PrintItem PrintItemNextPage = new PrintItem(PrintItemType.NEXTPAGE, new PointF(0, 0));

        public enum PrintItemType { TEXT, IMAGE, RECT, NEXTPAGE,LINE };

        public PrintItemType type;
        public PointF position;
        /// <summary>
        /// Stays zero when the two-argument constructor is used.
        /// </summary>
        public SizeF size;

        public PrintItem(PrintItemType type, PointF position)
        {
            this.type = type;
            this.position = position;
        }

        public PrintItem(PrintItemType type, PointF position, SizeF size)
            : this(type, position)
        {
            this.size = size;
        }
    }
}
