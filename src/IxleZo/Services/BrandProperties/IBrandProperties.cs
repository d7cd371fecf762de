using Avalonia.Media.Imaging;

namespace IxleZo.Services.BrandProperties;

/// <summary>
/// Свойства бренда
/// </summary>
public interface IBrandProperties
{
    /// <summary>
    /// Картинка в about окне
    /// </summary>
    public Bitmap AboutLogoPicture { get; }

    /// <summary>
    /// Название программы, отображается в окне about, окне авторизации
    /// </summary>
    public string ProgramName { get; }

    /// <summary>
    /// Описание программы, отображается в окне about
    /// </summary>
    public string ProgramDescription { get; }

    /// <summary>
    /// Методическое пособие программы, отображается в окне about
    /// </summary>
    public string HelpUrl { get; }

    /// <summary>
    /// Если true то отображает меню помощи, false - убирает меню помощи
    /// </summary>
    public bool ShowHelpMenu { get; }

    /// <summary>
    /// если true, то выдает оповещение о заданиях
    /// </summary>
    public bool EnableNotification { get; }

    /// <summary>
    /// Если true то отображает окно с историей версий
    /// </summary>
    public bool ShowVersionHistory { get; }

    /// <summary>
    /// Если true то отображает имя пользователя в названии программы
    /// </summary>
    public bool NameInTitle { get; }

    /// <summary>
    /// Картинка в окне авторизации
    /// </summary>
    public Bitmap AuthLogoPicture { get; }

    /// <summary>
    /// Имя файла иконки сборки
    /// </summary>
    public Bitmap AppIcon { get; }
    
    /// <summary>
    /// Язык по умолчанию
    /// </summary>
    public string DefaultLang { get; }
    
    /// <summary>
    /// url для отсылки статистики
    /// </summary>
    public string StatsLogUrl { get; }
}
