/*
 * Holds the coordinate-import settings for the preview: which of three source formats is used
 * (address geocoding, separate latitude and longitude, or one combined column) and which
 * DataColumn feeds each. The three format flags are kept mutually exclusive by their setters. The
 * combined format is on by default. ExcelImportPreviewTable reads these values when checking and
 * applying the import.
 */
using IxleZo.ViewModels;
using System.Data;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Models;

internal class ExportCoordinatesM : ViewModelBase
{
    private bool _addressGeocodingFormat;
    private bool _latLonFormat;
    private DataColumn _selectedLatitudeField;
    private DataColumn _selectedLongitudeField;
    private DataColumn _selectedLatLonField;
    private DataColumn _selectedAddressField;
    /// <summary>
    /// Starts true, so a fresh instance has the combined latitude/longitude format selected and the
    /// other two off.
    /// </summary>
    private bool _combinedLatLonFormat = true;

    public bool AddressGeocodingFormat
    {
        get => _addressGeocodingFormat;
        set
        {
            // Switching this format on clears the other two first, so their change notices fire
            // before this one. Switching it off touches nothing else, so all three flags can end
            // up false.
            if (value)
            {
                LatLonFormat = false;
                CombinedLatLonFormat = false;
            }
            this.OnPropertyChanged(ref _addressGeocodingFormat, value, () => AddressGeocodingFormat);
        }
    }

    public bool LatLonFormat
    {
        get => _latLonFormat;
        set
        {
            // Same exclusivity rule as AddressGeocodingFormat. Clearing the others passes false,
            // so their setters never call back into this one.
            if (value)
            {
                AddressGeocodingFormat = false;
                CombinedLatLonFormat = false;
            }
            this.OnPropertyChanged(ref _latLonFormat, value, () => LatLonFormat);
        }
    }

    public bool CombinedLatLonFormat
    {
        get => _combinedLatLonFormat;

        set
        {
            // Same exclusivity rule. Because this starts true, turning on either other format
            // first clears it.
            if (value)
            {
                AddressGeocodingFormat = false;
                LatLonFormat = false;
            }
            this.OnPropertyChanged(ref _combinedLatLonFormat, value, () => CombinedLatLonFormat);
        }
    }

    /// <summary>
    /// The column chosen as latitude in the separate-columns format. CanApply compares its
    /// ColumnName with the longitude column's to catch the same column picked twice.
    /// </summary>
    public DataColumn SelectedLatitudeField
    {
        get => _selectedLatitudeField;
        set
        {
            this.OnPropertyChanged(ref _selectedLatitudeField, value, () => SelectedLatitudeField);
        }
    }

    public DataColumn SelectedLongitudeField
    {
        get => _selectedLongitudeField;
        set
        {
            this.OnPropertyChanged(ref _selectedLongitudeField, value, () => SelectedLongitudeField);
        }
    }

    /// <summary>
    /// The single column holding both coordinates. AddGeomFields uses it only when
    /// CombinedLatLonFormat is on.
    /// </summary>
    public DataColumn SelectedLatLonField
    {
        get => _selectedLatLonField;
        set
        {
            this.OnPropertyChanged(ref _selectedLatLonField, value, () => SelectedLatLonField);
        }
    }

    public DataColumn SelectedAddressField
    {
        get => _selectedAddressField;
        set
        {
            this.OnPropertyChanged(ref _selectedAddressField, value, () => SelectedAddressField);
        }
    }
}
