/*
 * Hides the difference between a native Windows Forms ToolBar and the custom-drawn mgsViewToolbar
 * behind one wrapper, chosen at construction. Each added mgsToolbarButton is mirrored by a
 * control-specific button whose Tag points back to it, and the mgsToolbarButton keeps that control
 * button in its owner field. Property changes therefore flow down to the control, and clicks flow
 * back up to the wrapper. Both underlying click events become the single ButtonClick event, which
 * carries the original mgsToolbarButton. Add and Insert keep the Items list and the control's
 * buttons in the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls.mgsView;


namespace mChat.Controls
{
    /// <summary>
    /// Типы возможных тулбаров
    /// </summary>
    public enum mgsToolbarType
    {
        /// <summary>
        /// Стандартный тулбар
        /// </summary>
        Standart=0,
        /// <summary>
        /// Самописный тулбар
        /// </summary>
        Custom=1
    }

    /// <summary>
    /// Обработчик нажатий на кнопку в тулбаре
    /// </summary>
    /// <param name="sender">Объект, который вызвал событие</param>
    /// <param name="button">нажатая кнопка</param>
    public delegate void mgsToolbarClick(Object sender, mgsToolbarButton button);

    /// <summary>
    /// Обертка для тулбаров
    /// </summary>
    public class mgsToolbar
    {
        /// <summary>
        /// Событие нажатия на кнопку в тулбаре
        /// </summary>
        public event mgsToolbarClick ButtonClick;

        /// <summary>
        /// Holds either a ToolBar or an mgsViewToolbar, matching _type; every member casts it
        /// according to _type.
        /// </summary>
        private Control toolbar;
        private mgsToolbarType _type;

        /// <summary>
        /// Тип используемого тулбара
        /// </summary>
        public mgsToolbarType ToolbarType
        {
            get { return _type; }
        }
        /// <summary>
        /// Коллекция кнопок, содержащихся в тулбаре
        /// </summary>
        public List<mgsToolbarButton> Items
        {
            get { return buttons; }
        }
        private Control parent;

        /// <summary>
        /// Items returns this list itself, so adding or removing through Items bypasses the control
        /// and breaks the one-to-one order with its buttons.
        /// </summary>
        private List<mgsToolbarButton> buttons = new List<mgsToolbarButton>();

        /// <summary>
        /// Конструктор объекта mgsToolbar
        /// </summary>
        /// <param name="type">Тип тулбара</param>
        /// <param name="owner">Родительский контрол</param>
        /// <param name="il">Иконки для тулбара. Применимо только для стандартного тулбара (mgsToolbarType.Standart)</param>
        /// <param name="bmp">Картинки для панели. Применимо только для тулбара mgsToolbarType.Custom</param>
        public mgsToolbar(mgsToolbarType type, Control owner, ImageList il, Bitmap bmp)
        {
            this._type = type;
            this.parent = owner;
            switch (type)
            {
                // Only the native toolbar is added to owner.Controls here. The il argument is used
                // only in this branch, and bmp only in the custom one.
                case mgsToolbarType.Standart:
                    toolbar = new ToolBar();
                    toolbar.Dock = DockStyle.Bottom; // where the device's menu bar holds it, below the pages
                    (toolbar as ToolBar).ImageList = il;
                    (toolbar as ToolBar).ButtonClick += new ToolBarButtonClickEventHandler(mgsToolbar_ButtonClickStandart);
                    owner.Controls.Add(toolbar);
                    break;
                case mgsToolbarType.Custom:
                    toolbar = new mgsViewToolbar(owner, mgsViewToolbarPosition.Bottom);
                    (toolbar as mgsViewToolbar).Images = bmp;
                    (toolbar as mgsViewToolbar).ButtonClick += new EventHandler(mgsToolbar_ButtonClickCustom);
                    break;
            }
        }
        /// <summary>
        /// Деструктор объекта mgsToolbar
        /// </summary>
        ~mgsToolbar()
        {
        }

        /// <summary>
        /// Добавить кнопку в тулбар без задания изображения
        /// </summary>
        /// <param name="button">Кнопка, добавляемая на панель</param>
        public void Add(mgsToolbarButton button)
        {
            // The list is updated first, so the list and the control give each button the same
            // index.
            this.buttons.Add(button);
            switch (_type)
            {
                case mgsToolbarType.Standart:
                    gsToolBarButton toolbarbut = new gsToolBarButton();
                    // The click handlers cast this Tag to recover the mgsToolbarButton. The owner
                    // link set below lets later ImageIndex and Visible changes reach this control
                    // button.
                    toolbarbut.Tag = button;
                    toolbarbut.ImageIndex = button.ImageIndex;
                    if (button.DropDownMenu != null)
                        toolbarbut.DropDownMenu = button.DropDownMenu;
                    toolbarbut.ToolTipText = button.ToolTipText;                    
                    button.owner = toolbarbut;
                    (toolbar as ToolBar).Buttons.Add(toolbarbut);
                    break;
                case mgsToolbarType.Custom:
                    mgsViewToolbarButton custombutt = new mgsViewToolbarButton();
                    custombutt.Tag = button;
                    custombutt.ImageIndex = button.ImageIndex;
                    custombutt.DropDownMenu = button.DropDownMenu;
                    button.owner = custombutt;
                    (toolbar as mgsViewToolbar).Add(custombutt);
                    break;
            }
        }
        /// <summary>
        /// Добавить кнопку в тулбар с заданием изображения
        /// </summary>
        /// <param name="button">Кнопка, добавляемая на панель</param>
        /// <param name="imageindex">Индекс изображения,назначаемого кнопке</param>
        public void Add(mgsToolbarButton button, int imageindex)
        {
            // On a custom toolbar the given index always wins. On the native toolbar imageindex is
            // not used: a button still at -1 gets the index Global.Images holds for its
            // FunctionName, and a button that already has an index keeps it. The button has no
            // owner yet, so the setter only stores the value.
            switch (_type)
            {
                case mgsToolbarType.Custom:
                    button.ImageIndex = imageindex;
                    break;
                case mgsToolbarType.Standart:
                    if (button.ImageIndex == -1) 
                    {
                        button.ImageIndex = Global.Images[button.FunctionName];
                    }                    
                    break;
            }            
            Add(button);
        }
        /// <summary>
        /// Вставляет кнопку butto в заданную позицию position в тулбаре
        /// </summary>
        /// <param name="position">Позиция для вставки</param>
        /// <param name="button">Кнопка, вставляемая на панель</param>
        public void Insert(int position, mgsToolbarButton button)
        {
            // position must be valid for the list. A value below zero or above Count makes
            // List.Insert throw before the control is touched.
            this.buttons.Insert(position,button);
            switch (_type)
            {
                case mgsToolbarType.Standart:
                    gsToolBarButton toolbarbut = new gsToolBarButton();
                    toolbarbut.Tag = button;
                    toolbarbut.ImageIndex = button.ImageIndex;
                    if (button.DropDownMenu != null)
                        toolbarbut.DropDownMenu = button.DropDownMenu;
                    toolbarbut.ToolTipText = button.ToolTipText;
                    button.owner = toolbarbut;
                    (toolbar as ToolBar).Buttons.Insert(position, toolbarbut);
                    (toolbar as ToolBar).Buttons[position] = toolbarbut; // Mono's Insert leaves the button unattached (no size)
                    break;
                case mgsToolbarType.Custom:
                    mgsViewToolbarButton custombutt = new mgsViewToolbarButton();
                    custombutt.Tag = button;
                    custombutt.ImageIndex = button.ImageIndex;
                    custombutt.DropDownMenu = button.DropDownMenu;
                    button.owner = custombutt;
                    (toolbar as mgsViewToolbar).Insert(position, custombutt);
                    break;
            }
        }
        /// <summary>
        /// The custom toolbar raises this with the clicked mgsViewToolbarButton as sender; its Tag
        /// is the mgsToolbarButton set by Add or Insert.
        /// </summary>
        private void mgsToolbar_ButtonClickCustom(object sender, EventArgs e)
        {
            mgsViewToolbarButton clicked = (mgsViewToolbarButton)sender;
            if (ButtonClick != null)
            {
                ButtonClick(this, (mgsToolbarButton)clicked.Tag);
            }
        }
        private void mgsToolbar_ButtonClickStandart(object sender, ToolBarButtonClickEventArgs e)
        {            
            // Only Add and Insert put buttons on this private ToolBar, so e.Button is a
            // gsToolBarButton whose Tag is the wrapper button.
            mgsToolbarButton mgsbut = (mgsToolbarButton)((gsToolBarButton)e.Button).Tag;
            // A button with a drop-down menu shows the menu instead of raising ButtonClick.
            if (mgsbut.DropDownMenu != null)
            {
                ToolBar toolb = (ToolBar)toolbar;
                // n counts the visible buttons in front of this one; hidden buttons take no space,
                // so they are skipped.
                int i, n = 0;
                for (i= 0; i < toolb.Buttons.Count; i++)
                {                    
                    if ((object)toolb.Buttons[i] == (object)mgsbut.owner) break;
                    if (toolb.Buttons[i].Visible) n++;
                }
                ContextMenu cm=mgsbut.DropDownMenu;
                // Each button is taken as 25 pixels wide. With three buttons in front of this one
                // and one of them hidden, n is 2, and the menu opens at x = 50 on the toolbar's
                // top edge.
                Point pt=new Point(25*n,0);
                cm.Show(toolb, pt);
            }
            else
            {
                if (ButtonClick != null)
                {
                    ButtonClick(this, mgsbut);
                }
            }
        }

        /// <summary>
        /// Получить высоту тулбара
        /// </summary>
        public int Height
        {
            get 
            {
                // 25 is returned only if _type is neither enum value.
                int height = 25;
                switch (_type)
                {
                    case mgsToolbarType.Custom:
                        height = (toolbar as mgsViewToolbar).Height;
                        break;
                    case mgsToolbarType.Standart:
                        height = (toolbar as ToolBar).Bounds.Height;
                        break;
                }
                return height;
            }
        }

        /// <summary>
        /// rectangle of toolbar
        /// </summary>
        public Rectangle Bounds
        {
            get 
            {                
                return toolbar.Bounds;
            }            
        }
    }
    /// <summary>
    /// Класс для кнопки тулбара
    /// </summary>
    public class mgsToolbarButton
    {        
        /// <summary>
        /// -1 means no image has been chosen; Add(button, imageindex) checks for it to look up an
        /// image for the native toolbar.
        /// </summary>
        private int image_index = -1;
        /// <summary>
        /// Имя раздела, содержащего функцию кнопки
        /// </summary>
        public string SectionName = string.Empty;
        /// <summary>
        /// Имя функции, описывающей поведение кнопки
        /// </summary>
        public string FunctionName = string.Empty;
        /// <summary>
        /// Тип кнопки для mChatToolBar
        /// </summary>
        public mChatToolBarButtonType ButtonType;
        /// <summary>
        /// Индекс изображения, выводимого на кнопке
        /// </summary>
        public Int32 ImageIndex
        {
            get
            {
                return image_index;
            }
            set
            {
                image_index = value;
                // Before Add or Insert attaches the button, owner is null and the value is only
                // stored; Add and Insert copy it to the control button when they attach it.
                if (owner != null)
                {
                    owner.ImageIndex = image_index;
                    owner.Refresh();
                }
            }
        }
        /// <summary>
        /// Текст подсказки для кнопки
        /// </summary>
        public string ToolTipText = string.Empty;
        /// <summary>
        /// Контекстное меню для кнопок тулбара
        /// </summary>
        public ContextMenu DropDownMenu = null;
        /// <summary>
        /// Видимость кнопки
        /// </summary>
        public bool Visible
        {
            get
            {
                // A button not yet attached to a toolbar reports false, and setting Visible on it
                // is ignored.
                return (owner != null && owner.Visible);
            }
            set
            {
                if (owner != null)
                {
                    owner.Visible = value;                    
                }
            }            
        }
        /// <summary>
        /// Обертка для кнопки
        /// </summary>
        public ImgsToolbarButton owner = null;
        /// <summary>
        /// Конструктор объекта mgsToolbarButton
        /// </summary>
        public mgsToolbarButton()
        {            
        }        
    }    
}
