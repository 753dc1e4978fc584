/*
 * Contracts for a template-driven list view. A template turns an item's values into a collection
 * of drawable blocks (text, image or custom), using the shared template and font collections. An
 * item collection rebuilds all of its items through RecalcItems, passing the block, template and
 * font collections by reference. The block collection also carries a Height. Further enums name
 * control kinds, block styles and toolbar positions.
 */
using System.Drawing;

namespace mChat.Controls.mgsView
{
    public enum mgsViewControlTypes
    {
        None = 0,
        Checkbox = 1,
        Textbox = 2,
        Combobox = 3,
        Color = 4,
        PasswordText = 5,
        Label = 6
    }
    public enum mgsViewBlockType
    {
        None = 0,
        Text = 1,
        Image = 2,
        Custom = 3
    }
    public enum mgsViewBlockStyle
    {
        None = 0,
        Bordered = 1,
    }

    public enum mgsViewToolbarPosition
    {
        Bottom = 0,
        Top = 1,
        Left = 2,
        Right = 3
    }

    public delegate void mgsViewOnClick(object sender, mgsViewClickData eventdata);

    public interface ImgsViewTemplate
    {
        object owner { get; set;}

        /// <summary>
        /// Receives the values together with the block, template and font collections by reference,
        /// so an implementation can replace any of them as well as return a block collection.
        /// </summary>
        ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts);
        
        int GetWidth();
        void SetWidth(int value);
                  
        void SetColors(Color ForeColor, Color BackColor);
                   
        Font DefaultFont {get;set;}
        Color BackColor { get; set; }
        Color ForeColor { get; set; }
    }

    public interface ImgsViewBlockCollection
    {
        void Clear();
        mgsViewBlock this[int index] { get; set; }
        int Add(mgsViewBlock block);
        int Count { get;}
        int Height { get; set; }
    }
       
    public interface ImgsViewItemCollection
    {
        void Clear();
        mgsViewItem this[int index] { get; set; }
        int Add(mgsViewItem item);
        int Count { get; }

        /// <summary>
        /// Unlike Add, which returns the new index, Insert places the item at a given position and
        /// returns nothing.
        /// </summary>
        void Insert(int position, mgsViewItem item);
        void RecalcItems(ref ImgsViewBlockCollection blocks, ref mgsViewTemplateCollection templates, ref mgsViewFontCollection fonts);
    }
}
