using System;
using ZALLAFEN.Core.Engine.EventObjects;

namespace ZALLAFEN.Core.Engine.Interfaces
{
    /// <summary>
    /// інтерфейс класу для підключення зовнішніх бібліотек обробки даних
    /// </summary>
    public interface IExternalObject
    {
        /// <summary>
        /// Implementers raise this event from OnError so subscribers receive the code, the sender
        /// and the optional message.
        /// </summary>
        event EventHandler<ErrorEventArgs> ErrorOccured;

        /// <summary>
        /// метод, що обробляє виклик обробки помилки обробника
        /// </summary>
        /// <param name="e">причина та джерело помилки</param>
        void OnError(ErrorEventArgs e);
        /// <summary>
        /// отримання доступу до зовнішнього об'єкту
        /// </summary>
        /// <returns>об'єкт всередині класу слою контролера</returns>
        object GetBaseObject();
    }
}
