/*
 * The size of a logo image, or -1 by -1 where the data has no logo.
 */
namespace ZENVIVEL.ReportService
{
    public class ImageHolder
    {
        private int width;
        private int height;

        public ImageHolder(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }
    }
}
