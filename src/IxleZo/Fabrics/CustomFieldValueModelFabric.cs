using System;
using System.Linq;
using IxleZo.Controls.FileInfoWindow.Fabrics;
using IxleZo.Controls.LayerObjectSearch.ViewModels;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Models.Files;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.DependencyInjection;

namespace IxleZo.Fabrics.CustomFieldValueModelFabric
{
    interface ICustomFieldValueModelFabric
    {
        /// <summary>
        /// The value model for the field's format; null for a format the client has no editor for.
        /// </summary>
        CustomFieldValueM CreateCustomFieldValueModel(CustomFieldM customField);
    }

    class CustomFieldValueModelFabric : ICustomFieldValueModelFabric
    {
        private readonly IServiceProvider _serviceProvider;

        public CustomFieldValueModelFabric(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public CustomFieldValueM CreateCustomFieldValueModel(CustomFieldM customField)
        {
            switch (customField.Format)
            {
                case "string":
                    return new StringCustomFieldValueM(customField);
                case "text":
                    return new TextCustomFieldValueM(customField);
                case "int":
                    return new IntCustomFieldValueM(customField);
                case "float":
                    return new FloatCustomFieldValueM(customField);
                case "list":
                    return new ListCustomFieldValueM(customField);
                case "date":
                    return new DateCustomFieldValueM(customField);
                case "date-only":
                    return new DateOnlyCustomFieldValueM(customField);
                case "bool":
                    return new BoolCustomFieldValueM(customField);
                case "telephone":
                    return new TelephoneCustomFieldValueM(customField);
                case "bar-code":
                    return new BarcodeCustomFileldValueM(customField);
                case "geometry":
                    return new GeometryCustomFieldValueM(customField);
                case "composite":
                    return new CompositeCustomFieldValueM(customField, this,
                        _serviceProvider.GetRequiredService<IDialogOpenService>(),
                        _serviceProvider.GetRequiredService<ILocalizationService>());
                case "file":
                    return new FileCustomFieldValueM(customField, _serviceProvider,
                        _serviceProvider.GetRequiredService<IFileMFabric>(),
                        _serviceProvider.GetRequiredService<IAppDictionariesService>(),
                        _serviceProvider.GetRequiredService<ITaskFileCacheService>(),
                        _serviceProvider.GetRequiredService<IDialogOpenService>(),
                        _serviceProvider.GetRequiredService<ILocalizationService>(),
                        _serviceProvider.GetRequiredService<ICurrentUserProvider>(),
                        _serviceProvider.GetRequiredService<IProcessService>(),
                        _serviceProvider.GetRequiredService<IFileInfoViewFabric>(),
                        _serviceProvider.GetRequiredService<IClipboardService>());
                case "dataTableObjects":
                    var dataTable = _serviceProvider.GetRequiredService<IMapSurferLayersProvider>().GetLayers()
                        .FirstOrDefault(w => w.Id == customField.TableId);
                    return new DataTableCustomFieldValueM(customField,
                        _serviceProvider.GetRequiredService<IDialogOpenService>(),
                        dataTable,
                        dataTable == null ? null : _serviceProvider.GetRequiredService<LayerObjectSearchVM>());
                default:
                    return null;
            }
        }
    }
}
