/*
 * Holds the worksheet list and a chosen data area for a ClosedXML workbook as a sheet plus header
 * and end cell addresses. It records a baseline of these values, which HasChanged compares
 * against. Choosing a sheet refills both addresses from its used range. GetRows resolves the area
 * into a range and makes the current values the new baseline.
 */
using ClosedXML.Excel;
using IxleZo.ViewModels;
using ReactiveUI;
using System.Collections.Generic;

namespace IxleZo.Services.DataAreaSelection;
internal class DataAreaSelectionVM : ViewModelBase
{
    string _headerRow;
    string _endRow;
    IEnumerable<IXLWorksheet> _worksheets;
    IXLWorksheet _selectWorkSheet;

    string _initHeaderRow;
    string _initEndRow;
    IXLWorksheet _initSelectWorkSheet;
    public DataAreaSelectionVM(IEnumerable<IXLWorksheet> worksheets, IXLWorksheet selectWorksheet, IXLRangeRow headerRow, IXLRangeRow endRow)
    {
        _worksheets = worksheets;
        _initSelectWorkSheet = _selectWorkSheet = selectWorksheet;
        // The header is stored as the header row's first cell address, for example "A1", and the
        // end as the end row's last cell address, for example "F20". Both are also kept as the
        // initial values.
        _initHeaderRow = _headerRow = headerRow.RangeAddress.FirstAddress.ToString();
        _initEndRow = _endRow = endRow.RangeAddress.LastAddress.ToString();
        this.RaisePropertyChanged(nameof(Worksheets));
        this.RaisePropertyChanged(nameof(SelectWorkSheet));
        this.RaisePropertyChanged(nameof(HeaderRow));
        this.RaisePropertyChanged(nameof(EndRow));
    }

    public IEnumerable<IXLWorksheet> Worksheets => _worksheets;
    public IXLWorksheet SelectWorkSheet
    {
        get => _selectWorkSheet;
        set
        {
            this.OnPropertyChanged(ref _selectWorkSheet, value, () => SelectWorkSheet);
            // On an empty sheet RangeUsed gives nothing, so the current rows are kept.
            var used = SelectWorkSheet.RangeUsed();
            if (used == null)
                return;
            HeaderRow = used.FirstRowUsed()!.RangeAddress.FirstAddress.ToString();
            EndRow = used.LastRowUsed()!.RangeAddress.LastAddress.ToString();
        }
    }

    public string HeaderRow
    {
        get => _headerRow;
        set => this.OnPropertyChanged(ref _headerRow, value, () => HeaderRow);
    }

    public string EndRow
    {
        get => _endRow;
        set => this.OnPropertyChanged(ref _endRow, value, () => EndRow);
    }

    /// <summary>
    /// Saving the current values as the new baseline makes HasChanged false until the next edit.
    /// The addresses "A1" and "F20" give the rectangle A1:F20.
    /// </summary>
    public IXLRange GetRows()
    {
        _initEndRow = EndRow;
        _initHeaderRow = HeaderRow;
        _initSelectWorkSheet = SelectWorkSheet;

        return SelectWorkSheet.Range(HeaderRow, EndRow);
    }

    public bool HasChanged
    {
        get
        {
            // Addresses are compared as exact strings, so "a1" against "A1" counts as a change.
            // The worksheet is compared by reference.
            return _initSelectWorkSheet != SelectWorkSheet || _initHeaderRow != HeaderRow || _initEndRow != EndRow;
        }
    }
}
