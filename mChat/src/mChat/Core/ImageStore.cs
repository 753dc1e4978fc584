/*
 * Wraps an ImageList with a name-to-index map and an index-to-Icon map, so images can be looked up
 * by name. Each name is bound to the index of the image added just before it. Icons are also kept
 * as Icon objects so they can be returned whole.
 */
using System.Collections;
using System.Drawing;
using System.IO;

using System.Windows.Forms;
namespace mChat.Core
{
    public class ImageStore
    {
        ImageList _imagelist = new ImageList();
        Hashtable _imagenames = new Hashtable();
        Hashtable _icons = new Hashtable();

        public ImageStore()
        {
        }

        public ImageList ImageList
        {
            get
            {
                return _imagelist;
            }
        }

        //returns index in list
        public int this[string name]
        {
            get
            {
                object o = _imagenames[name];
                if (o != null)
                    return (int)o;
                return -1;
            }
        }

        //adds icon to list, returns index in list
        public int AddIcon(string filename, string name)
        {
            // Loads the icon from a file and registers it under the name, like AddIcon(Icon,
            // string).
            Icon ico = new Icon(filename);
            return AddIcon(ico, name);
        }

        public int AddIcon(Icon ico, string name)
        {
            _imagelist.Images.Add(ico);
            int index = AddName(name);
            // The old entry is removed first, so storing at an index that is already present
            // replaces it instead of throwing.
            _icons.Remove(index);
            _icons.Add(index, ico);
            return index;
        }
        //adds image to a list, returns it's index
        public int AddImage(string filename, string name)
        {
            Bitmap b = new Bitmap(filename);
            return AddImage(b, name);
        }

        public int AddImage(Bitmap bmp, string name)
        {
            _imagelist.Images.Add(bmp);
            return AddName(name);
        }

        /// <summary>
        /// Must run straight after an image is appended, because the index is taken as the last
        /// position in the list. Names must be unique: Hashtable.Add throws on a duplicate, and by
        /// then the image has already been appended.
        /// </summary>
        private int AddName(string name)
        {
            int index = (_imagelist.Images.Count - 1);
            _imagenames.Add(name, index);
            return index;
        }

        /// <summary>
        /// Returns null for an unknown name. It also returns null for a name added through
        /// AddImage, which has no Icon entry.
        /// </summary>
        public Icon getIconByName( string name )
        {
            int index = this[name];
            if (index == -1)
                return null;
            return (Icon)_icons[index];
        }

    }
}
