using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Helpers;
using System;
using System.Collections.ObjectModel;

namespace DesktopCoreLib.Domain.Notifications.Models
{
    /// <summary>
    /// Тип оповещения
    /// </summary>
    public enum NotifyType
    {
        ///<summary>
        /// Новый комментарий
        ///</summary>
        Comment,
        ///<summary>
        /// Редактирование
        ///</summary>
        Update,
        ///<summary>
        /// Добавление
        ///</summary>
        Insert,
        CommentNew = Comment,
        TaskUpdate = Update,
        TaskNew = Insert
    }

    /// <summary>
    /// Тип операции над задачей
    /// </summary>
    public enum ENotifyOperationType
    {
        ///<summary>
        /// Редактирование
        ///</summary>
        Edit,
        ///<summary>
        ///Новый файл
        ///</summary>
        AttachFile,
        ///<summary>
        ///Вход, выход в/из зоны
        ///</summary>
        ZoneInOut,
        ///<summary>
        ///Комментарий
        ///</summary>
        Comment,
        InsertAndEdit = Edit,
        EnteringAndExitingTheRadius = ZoneInOut
    }

    /// <summary>
    /// Представление оповещений в UI
    /// </summary>
    public class NotifyM : VMBase
    {
        /// <summary>
        /// Only IsRead raises change notifications; the other properties are plain and a view will
        /// not see later changes to them.
        /// </summary>
        private bool _isRead;

        ///<summary>
        ///Сообщение
        ///</summary>
        public string Message { get; set; }

        ///<inheritdoc cref="NotifyType"/>
        public NotifyType NotifyType { get; set; }

        ///<inheritdoc cref="ENotifyOperationType"/>
        public ENotifyOperationType? NotifyOperationType { get; set; }

        ///<summary>
        ///Время оповещения по сообщению
        ///</summary>
        public DateTime NotifyTime { get; set; }

        ///<summary>
        ///Id задачи
        ///</summary>
        public int TaskId { get; set; }

        ///<summary>
        ///№ задачи
        ///</summary>
        public long TaskNo { get; set; }

        ///<summary>
        ///Редактор
        ///</summary>
        public string UserEdited { get; set; }

        ///<summary>
        ///Список файлов полученных из уведомлений
        ///</summary>
        public ObservableCollection<FileEntry> File { get; set; }

        ///<summary>
        ///Состояние - прочитано уведомление или нет
        ///</summary>
        public bool IsRead
        {
            get => _isRead;
            set
            {
                OnPropertyChanged(ref _isRead, value,
                                () => IsRead);
            }
        }
    }
}
