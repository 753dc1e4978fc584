/*
 * Reads every PNG in a folder and draws them side by side into one bitmap as tall as the tallest
 * image, recording a position number for each file that callers look up by the file's path. Load
 * must run before Bitmap or the indexer return anything useful. A folder with no PNGs leaves the
 * previous strip and lookups unchanged.
 */
using System.Collections;
using System.IO;
using System.Drawing;

namespace mChat.Core
{
    /// <summary>
    /// Represents one huge image consisting
    /// of images, loaded from the specified directory
    /// </summary>
    public class mgsImageStore
    {
        /// <summary>
        /// Maps a file path, exactly as Directory.GetFiles returned it, to the position number
        /// computed in Load.
        /// </summary>
        private Hashtable _indexes = new Hashtable();
        private Bitmap _image;

        /// <summary>
        /// Gets the index to access the image by the specified name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int this[string name]
        {
            get
            {
                object o = _indexes[name];
                if (o == null)
                {
                    // Unknown names, including any lookup made before a successful Load, yield -1.
                    return -1;
                }
                else
                {
                    return (int)o;
                }
            }
        }

        /// <summary>
        /// Gets image
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                return _image;
            }
        }

        /// <summary>
        /// Loads image from the specified directory
        /// </summary>
        /// <param name="srcDir">
        /// Directory to load image from
        /// </param>
        public void Load(string srcDir)
        {
            string[] files = Directory.GetFiles(srcDir, "*.png");
            if (files.Length == 0)
            {
                return;
            }

            _indexes.Clear();
            Hashtable bitmaps = new Hashtable();
            int maxheight = 0;
            int totwidth = 0;
            Bitmap bmp;
            foreach (string file in files)
            {
                bmp = new Bitmap(file);
                if (maxheight < bmp.Height)
                {
                    maxheight = bmp.Height;
                }
                totwidth += bmp.Width;
                bitmaps.Add(file, bmp);
            }

            _image = new Bitmap(totwidth, maxheight);
            Graphics gr = Graphics.FromImage(_image);
            {
                // Images are placed in Hashtable enumeration order, which need not match the order
                // of the file list, so positions follow that order.
                IDictionaryEnumerator iterator = bitmaps.GetEnumerator();
                int offset = 0;
                while (iterator.MoveNext())
                {
                    // Position is the pixel offset divided by the strip height: three 16x16 images
                    // sit at offsets 0, 16 and 32 and get positions 0, 1 and 2.
                    _indexes.Add(iterator.Key, offset / maxheight);
                    bmp = (Bitmap)iterator.Value;
                    gr.DrawImage(bmp, offset, 0);
                    offset += bmp.Width;
                    bmp.Dispose();
                }
                gr.Dispose();
            }
        }
    }
}
