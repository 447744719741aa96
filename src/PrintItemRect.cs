/*
 * A rectangle element has a position, a size and its own black pen 0.2 wide.
 */
using System.Drawing;

namespace WindowsFormsApplication1
{
    class PrintItemRect : PrintItem
    {
        public Pen pen = new Pen(new SolidBrush(Color.Black), 0.2f);

        public PrintItemRect(PointF position, SizeF size) : base(PrintItemType.RECT, position, size)
        {
        }
    }
}
