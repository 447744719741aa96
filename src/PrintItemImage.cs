/*
 * An image element pairs an Image with the position and size it is drawn at.
 */
using System.Drawing;

namespace WindowsFormsApplication1
{
    class PrintItemImage : PrintItem
    {
        public Image image;

        public PrintItemImage(Image image, PointF position, SizeF size) : base(PrintItemType.IMAGE, position, size)
        {
            this.image = image;
        }
    }
}
