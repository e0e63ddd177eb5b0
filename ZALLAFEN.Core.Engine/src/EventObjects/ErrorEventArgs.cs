using System;
using ZALLAFEN.Core.Engine.Enums;

namespace ZALLAFEN.Core.Engine.EventObjects
{
    /// <summary>
    /// клас даних про подію помилки
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// змінна зберігання об'єкту, в якому було викликано помилку
        /// </summary>
        object sender;
        /// <summary>
        /// властивість доступу до об'єкту, в якому було викликано помилку
        /// </summary>
        public object Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        /// <summary>
        /// змінна зберігання коду помилки
        /// </summary>
        ErrorMessage error;
        /// <summary>
        /// властивість доступу до коду помилки
        /// </summary>
        public ErrorMessage Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Message stays null when the two-argument constructor is used, so readers must handle
        /// null.
        /// </summary>
        string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// конструктор даних події
        /// </summary>
        /// <param name="Obj">об'єкт викликання помилки</param>
        /// <param name="m">код помилки</param>
        public ErrorEventArgs(object Obj, ErrorMessage m)
        {
            sender = Obj;
            error = m;
        }
        /// <summary>
        /// Use this overload when a readable text is needed beyond the error code.
        /// </summary>
        public ErrorEventArgs(object Obj, ErrorMessage m, string msg)
        {
            sender = Obj;
            error = m;
            message = msg;
        }
    }
}
