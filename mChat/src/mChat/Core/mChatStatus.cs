using mChat.Core;

namespace mChat.Core
{
    /// <summary>
    /// Содержит сведения о статусе
    /// </summary>
    public class mChatStatus
    {
        /// <summary>
        /// Содержит значение статуса
        /// </summary>
        public int status;
        /// <summary>
        /// Содержит тип протокола
        /// </summary>
        public string protocol;
    }
    /// <summary>
    /// Содержит сведения о сообщении
    /// </summary>
    public class mChatMessage
    {


        /// <summary>
        /// Содержит информацию о контакте
        /// </summary>
        public mChatContactInfo info;
        /// <summary>
        /// Контакт, отправивший сообщение
        /// </summary>
        public ContactItem frommsg;
        /// <summary>
        /// Контакт, которому послали сообщение
        /// </summary>
        public ContactItem tomsg;
        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string msgtext = string.Empty;
        /// <summary>
        /// Время сообщения
        /// </summary>
        public string msgtime;
        /// <summary>
        /// Направление сообщения
        /// </summary>
        public mChatMessageDirection direction = mChatMessageDirection.Incoming;
        /// <summary>
        /// Тип сообщения
        /// </summary>
        public mChatMessageType type;
        /// <summary>
        /// Id запроса сообщения
        /// </summary>
        public uint RequestID;
        /// <summary>
        /// Показывать смартфону сообщения контакта (входящее)
        /// </summary>
        public bool InterfaceShow = false;
        /// <summary>
        /// запрещает показывать смартфону сообщения контакта (исходящее)
        /// </summary>
        public bool DenyInterfaceShow = false;
        /// <summary>
        /// Сообщить протоколу об отправке (исходящее)
        /// </summary>
        public bool MessageSend = false;
        /// <summary>
        /// Запрещает сообщить протоколу об отправке (исходящее и локальное)
        /// </summary>
        public bool DenyProtocolSend = false;
        /// <summary>
        /// Запрещает писать в историю сообщений
        /// </summary>
        public bool DenyWriteToHistory = false;
        /// <summary>
        /// Выбрасывать сообщение
        /// </summary>
        public bool DropMessage = false;
        /// <summary>
        /// Тип уведомления
        /// </summary>
        public mChatMessageNotificationType InterfaceNotification = mChatMessageNotificationType.Standart;
        /// <summary>
        /// Сырые сетевые данные
        /// </summary>
        public string networktext = string.Empty;
    }
    /// <summary>
    /// Хранит информацию об изменении состояния контакта
    /// </summary>
    public class EvtetoEvent
    {
        /// <summary>
        /// Объект сообщения
        /// </summary>
        public object ParamObject;
        /// <summary>
        /// Строка сообщения
        /// </summary>
        public string ParamString;
        /// <summary>
        /// Команда
        /// </summary>
        public string Command = string.Empty;


        
    }
    /// <summary>
    /// Хранит информацию о контакте
    /// </summary>
    public class mChatContactInfo
    {
        /// <summary>
        /// Псевдоним
        /// </summary>
        public string nickname = string.Empty;
        /// <summary>
        /// Имя
        /// </summary>

        public string first = string.Empty;
        /// <summary>
        /// Фамилия
        /// </summary>
        public string last = string.Empty;
        /// <summary>
        /// Емайл
        /// </summary>
        public string email = string.Empty;
        /// <summary>
        /// Город
        /// </summary>
        public string city = string.Empty;
        /// <summary>
        /// Штат
        /// </summary>
        public string state = string.Empty;
        /// <summary>
        /// Телефон
        /// </summary>
        public string phone = string.Empty;
        /// <summary>
        /// Факс
        /// </summary>
        public string fax = string.Empty;
        /// <summary>
        /// Улица
        /// </summary>
        public string street = string.Empty;
        /// <summary>
        /// Сотовый
        /// </summary>
        public string cellular = string.Empty;
        /// <summary>
        /// Индекс
        /// </summary>
        public string zip = string.Empty;
        /// <summary>
        /// Дополнительное
        /// </summary>
        public string other = "";
        /// <summary>
        /// Расширенное описание
        /// </summary>
        public string ExtendedInfo = string.Empty;
        /// <summary>
        /// Статусный текст
        /// </summary>
        public string StatusText = string.Empty;
        /// <summary>
        /// Контактный элемент
        /// </summary>
        public ContactItem ci;
        /// <summary>
        /// Аватар
        /// </summary>
        public System.Drawing.Bitmap Avatar;


    }


    /// <summary>
    /// Хранит информацию о состоянии протокола
    /// </summary>
    public class mChatProtocolStatusMessage
    {
        /// <summary>
        /// Запасные данные
        /// </summary>
        public int[] idata = new int[4];
        /// <summary>
        /// Данные
        /// </summary>
        public mChatProtocolStatus data;
        /// <summary>
        /// Протокол
        /// </summary>
        public string protocol;
        /// <summary>
        /// Сообщение
        /// </summary>
        public string message;
        /// <summary>
        /// Состояние
        /// </summary>
        public mChatProtocolState status;


    }
    /// <summary>
    /// Информация об ошибке состояния
    /// </summary>
    public class mChatNetworkErrorMessage
    {
        /// <summary>
        /// Ошибка
        /// </summary>
        public int ErrorCode = 0;
        /// <summary>
        /// Фатальность ошибки
        /// </summary>
        public bool FatalError = false;
        /// <summary>
        /// Сообщение с ошибкой
        /// </summary>
        public string ErrorString;
        /// <summary>
        /// Сообщение
        /// </summary>
        public string message;
        /// <summary>
        /// Протокол
        /// </summary>
        public string protocol;
        /// <summary>
        /// Статус протокола
        /// </summary>
        public mChatNetworkStatus status;
        
    }
}
