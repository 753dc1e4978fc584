/*
 * Turns one chat message into display blocks in two passes. The first is a header line with the
 * time and the sender name in bold, coloured by whether the message is incoming or outgoing. The
 * second is a body line in neutral colours. Colours are read from the skin settings on every call.
 * The block building itself is handed to the first two templates of the shared template
 * collection, which append to the block collection passed by reference.
 */
using System;
using System.Drawing;

using mChat.Core;

namespace mChat.Controls.mgsView
{
    /// <summary>
    /// Шаблон для представления сообщений в стиле Skype
    /// </summary>
    public class mgsViewTemplateSkypeStyle:mgsViewTemplate
    {

        /// <summary>
        /// Built-in colours that CalcModule replaces with skin values. Each skin lookup uses the
        /// current value as its fallback, so a colour once read from the skin stays the default for
        /// later calls.
        /// </summary>
        private Color mess_inc_back = Color.LightSkyBlue;
        private Color mess_inc_fore = Color.Blue;
        private Color mess_out_back = Color.LightGray;
        private Color mess_out_fore = Color.Black;
        private Color mess_body_back = Color.White;
        private Color mess_body_fore = Color.Black;

        public mgsViewTemplateSkypeStyle()
            : base()
        {
        }

        /// <summary>
        /// Конструктор текста сообщения
        /// </summary>
        /// <param name="values">Массив с атрибутами для шаблона</param>
        /// <param name="coll">Коллекция содержащая уже созданные модули ImgsViewBlock</param>
        /// <param name="templ">Коллекция используемых шаблонов ImgsViewTemplate</param>
        /// <param name="fonts"> Коллекция используемых шрифтов</param>
        /// <returns>Коллекция модулей с добавленным сообщением</returns>
        public override ImgsViewBlockCollection CalcModule(Object[] values, ref ImgsViewBlockCollection coll, ref mgsViewTemplateCollection templ, ref mgsViewFontCollection fonts)
        {
            // An empty argument array adds nothing and returns the collection as it was received.
            if (values.Length == 0)
            {
                return coll;
            }
            // values[0] must be an mChatMessage; any other type makes the cast throw.
            mChatMessage msg = (mChatMessage)values[0];
            mess_inc_back = ConfigParser.Instance.SkinData.getColor("interface_mess_inc_back_color", mess_inc_back);
            mess_inc_fore = ConfigParser.Instance.SkinData.getColor("interface_mess_inc_fore_color", mess_inc_fore);
            mess_out_back = ConfigParser.Instance.SkinData.getColor("interface_mess_out_back_color", mess_out_back);
            mess_out_fore = ConfigParser.Instance.SkinData.getColor("interface_mess_out_fore_color", mess_out_fore);
            mess_body_back = ConfigParser.Instance.SkinData.getColor("interface_mess_body_back_color", mess_body_back);
            mess_body_fore = ConfigParser.Instance.SkinData.getColor("interface_mess_body_fore_color", mess_body_fore);
            // History directions reuse the live colours, so a stored incoming message looks like a
            // new one. A direction not listed here keeps the colours left by the previous call.
            switch (msg.direction)
            {
                case mChatMessageDirection.Incoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case mChatMessageDirection.Outgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
                case mChatMessageDirection.HistIncoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case mChatMessageDirection.HistOutgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
            }
            // templ must hold at least two templates: index 0 builds the header and index 1 the
            // body. For a message at 12:05 from a contact shown as Guest, the header text is
            // "12:05 <b>Guest</b>".
            templ[0].SetColors(this.ForeColor, this.BackColor);
            templ[0].CalcModule(new Object[] { msg.msgtime + " <b>" + msg.frommsg.DisplayName + "</b>" }, ref coll, ref templ, ref fonts);

            // The body colours are set only after the header is built, so the header never picks
            // them up.
            _backcolor = mess_body_back;
            _forecolor = mess_body_fore;
            templ[1].SetColors(this.ForeColor, this.BackColor);
            templ[1].CalcModule(new Object[] { msg.msgtext }, ref coll, ref templ, ref fonts);

            return coll;
        }

    }
}
