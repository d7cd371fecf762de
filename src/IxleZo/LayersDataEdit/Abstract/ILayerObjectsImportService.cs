/*
 * Reads spreadsheet data and turns its rows into Feature objects for a layer. GetExcelFile loads a
 * file from a path, and GetDataTypes and FillDate work on a DataTable, with FillDate also taking a
 * ClosedXML range. GetLayerObjects builds features from the matched layer fields and geometry
 * columns, in insert or update mode, and can report progress. Import problems are read from
 * Errors.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Services.ImportExcelService.Models;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using ClosedXML.Excel;
using System;

namespace IxleZo.LayersDataEdit.Abstract;

internal interface ILayerObjectsImportService
{
    /// <summary>
    /// Ошибки при импортировании
    /// </summary>
    string Errors { get; }

    /// <summary>
    /// Получить типы данных
    /// </summary>
    List<string> GetDataTypes(DataTable dataTable);

    /// <summary>
    /// Заполнить даты
    /// </summary>
    string FillDate(IXLRange range, DataTable dataTable, bool isCreate);

    /// <summary>
    /// Получить объекты слоя из Excel-файла
    /// </summary>
    /// <param name="dataTable">Проверяемые данные</param>
    /// <param name="layer">Слой</param>
    /// <param name="matchedFields">Сопоставленные поля</param>
    /// <param name="geomFields">Сопоставленные геом поля</param>
    /// <param name="isInsert">Добавить * Обновить</param>
    /// <param name="progress">Прогресс бар</param>
    /// <returns>Объекты слоя</returns>
    Task<List<Feature>> GetLayerObjects(DataTable dataTable,
                                        Layer layer,
                                        Dictionary<string, LayerField> matchedFields,
                                        Dictionary<string, string> geomFields,
                                        bool isInsert,
                                        IProgress<int>? progress = null);
    /// <summary>
    /// The result is nullable, so a caller must check it for null before using the file's data.
    /// </summary>
    Task<ExcelFile?> GetExcelFile(string filePath);
}
