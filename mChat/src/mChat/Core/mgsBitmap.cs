/*
 * Treats a bitmap as a sprite sheet of square tiles, laid out row by row, and maps a tile index to
 * its source rectangle. The top-left pixel is used as the transparent color.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace mChat.Core
{
    public class mgsBitmap
    {
        /// <summary>
        /// Tiles per row. It is computed only in the ImageSize setter, so ImageSize must be set
        /// after ImageData is assigned; until then it is 0, and GetRectByIndex divides by it.
        /// </summary>
        private int _image_line_count;
        private ImageAttributes trans_attr;


        public Bitmap ImageData;

        public int ImageSize
        {
            get { return _ImageSize; }
            set
            {
                _ImageSize = value;
                if (ImageData != null)
                    _image_line_count = ImageData.Width / _ImageSize;
            }
        }
        private int _ImageSize = 16;

        /// <summary>
        /// For example, a 64 px wide sheet with 16 px tiles has 4 tiles per row. Index 6 gives row
        /// 1, column 2, so the rectangle is (32,16,16,16).
        /// </summary>
        public Rectangle GetRectByIndex(int index)
        {

            int row = index / _image_line_count;
            int column = index - row * _image_line_count;

            return new Rectangle(_ImageSize * column, _ImageSize * row, _ImageSize, _ImageSize);

        }

        public int Count
        {
            get
            {
                if (ImageData == null)
                    return 0;
                // Partial rows and columns are not counted.
                int lineCount = ImageData.Height / _ImageSize;
                return lineCount * _image_line_count;
            }
        }

        public ImageAttributes TransparentAttributes 
        {
            get 
            {
                if (ImageData == null)
                    return new ImageAttributes();
                if (trans_attr == null)
                {
                    trans_attr = new ImageAttributes();
                }
                // The color key is read again on every get, so it follows changes to the sheet.
                Color transColor = ImageData.GetPixel(0, 0);

                trans_attr.SetColorKey(transColor, transColor);
                return trans_attr;                
            }
        }
    }
}
