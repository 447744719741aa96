/*
 * A line element runs from a start point, stored as the base position, to an end point, using its
 * own pen whose width can be set in a chained call.
 */
using System;
using System.Drawing;

namespace WindowsFormsApplication1
{
    class PrintItemLine:PrintItem
    {
        public Pen pen = new Pen(new SolidBrush(Color.Black), 0.2f);//画笔
        public PointF end;

        public PrintItemLine(PointF start, PointF end) : base(PrintItemType.LINE, start)//参数是 起始地址
        {
            this.end = end;
        }
        public PrintItemLine setlinewidth(float width)
        {
            this.pen.Width = width;
            return this;
        }
        public bool islikehorizontal()//是偏水平还是竖直的线
        {
            // The equal-X test comes first, so a zero-length line counts as not horizontal;
            // otherwise the larger span decides, e.g. (0,0) to (3,1) gives 3 > 1, so true.
            if (this.position.X == this.end.X) return false;
            else if (this.position.Y == this.end.Y) return true;
            else return Math.Abs(this.end.X - this.position.X) > Math.Abs(this.end.Y - this.position.Y);
        }
    }
}
