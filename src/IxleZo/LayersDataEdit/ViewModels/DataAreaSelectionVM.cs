/*
 * Lets the user choose a worksheet and a data range, given as A1-style start and end cell
 * addresses. The constructor records the starting sheet and addresses as a baseline. HasChanged
 * compares the current values with that baseline, and GetRows resets the baseline to the current
 * values. Choosing another sheet replaces both addresses with the bounds of that sheet's used
 * range.
 */
using ClosedXML.Excel;
using System.Collections.Generic;

using IxleZo.ViewModels;

using ReactiveUI;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class DataAreaSelectionVM : ViewModelBase
{
    private string? _headerRow;
    private string? _endRow;
    private IEnumerable<IXLWorksheet> _worksheets;
    private IXLWorksheet _selectWorkSheet;

    private string? _initHeaderRow;
    private string? _initEndRow;
    private IXLWorksheet? _initSelectWorkSheet;

    /// <summary>
    /// The start address is the first cell of headerRow and the end address is the last cell of
    /// endRow. For example, A1:D1 and A10:D10 give "A1" and "D10".
    /// </summary>
    public DataAreaSelectionVM(IEnumerable<IXLWorksheet> worksheets, IXLWorksheet selectWorksheet, IXLRangeRow headerRow, IXLRangeRow endRow) 
    {
        _worksheets = worksheets;
        _initSelectWorkSheet = _selectWorkSheet = selectWorksheet;
        _initHeaderRow = _headerRow = headerRow.RangeAddress.FirstAddress.ToString();
        _initEndRow = _endRow = endRow.RangeAddress.LastAddress.ToString();
        this.RaisePropertyChanged("Worksheets");
        this.RaisePropertyChanged("SelectWorkSheet");
        this.RaisePropertyChanged("HeaderRow");
        this.RaisePropertyChanged("EndRow");
    }

    public IEnumerable<IXLWorksheet> Worksheets => _worksheets;

    public IXLWorksheet SelectWorkSheet
    {
        get => _selectWorkSheet;
        set 
        { 
            // The addresses are set through their property setters, so each change also raises
            // HasChanged.
            OnPropertyChanged(ref _selectWorkSheet, value, () => SelectWorkSheet);

            // RangeUsed returns null for an empty sheet, which leaves both addresses null.
            var used = SelectWorkSheet.RangeUsed();

            HeaderRow = used?.FirstRowUsed().RangeAddress.FirstAddress.ToString();
            EndRow = used?.LastRowUsed().RangeAddress.LastAddress.ToString();
            this.RaisePropertyChanged("HasChanged");
        }
    }

    public string? HeaderRow 
    { 
        get => _headerRow; 
        set
        {
            OnPropertyChanged(ref _headerRow, value, () => HeaderRow);
            this.RaisePropertyChanged("HasChanged");
        }
    }
    public string? EndRow 
    {
        get => _endRow; 
        set
        {
            OnPropertyChanged(ref _endRow, value, () => EndRow);
            this.RaisePropertyChanged("HasChanged");
        } 
    }

    /// <summary>
    /// The baseline is saved before the range is returned, so HasChanged reads false afterwards.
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
        // The worksheets are compared by reference and the addresses as string values.
        get => _initSelectWorkSheet != SelectWorkSheet || 
            _initHeaderRow != HeaderRow || 
            _initEndRow != EndRow;
    }
}
