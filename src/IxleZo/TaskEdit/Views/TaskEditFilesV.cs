using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        /// <summary>
        /// Items panel template producing a WrapPanel, so attached file items flow into rows as
        /// width allows.
        /// </summary>
        private static readonly FuncTemplate<Panel> FilesItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel());

        /// <summary>
        /// Loads the view's XAML; must run before any named control is accessed.
        /// </summary>
        public TaskEditFilesV()
        {
            AddTileResources();
            this.InitializeComponent();
        }

        /// <summary>
        /// What the photo tiles look up and the program's resources may lack: the colour of the
        /// GPS mark (near green, far light coral, as the legend shows them) and the main-photo and
        /// beacon marks (no image then).
        /// </summary>
        private void AddTileResources()
        {
            if (Application.Current?.TryGetResource("DistanceTypeToSolidColorBrushConverter", null, out _) != true)
                Resources.Add("DistanceTypeToSolidColorBrushConverter", new FuncValueConverter<int, IBrush>(type => type switch
                {
                    1 => new ImmutableSolidColorBrush(0xFF008000),
                    2 => new ImmutableSolidColorBrush(0xFFF08080),
                    _ => Brushes.Transparent
                }));
            foreach (var key in new[] { "newsfile_choise", "bluetooth_beacon" })
                if (Application.Current?.TryGetResource(key, null, out _) != true)
                    Resources.Add(key, null);
        }

        // The items panels of the four tabs.
        private static Panel CreatePhotosPanel() => FilesItemsPanel.Build();
        private static Panel CreateFilesPanel() => FilesItemsPanel.Build();
        private static Panel CreateAudiosPanel() => FilesItemsPanel.Build();
        private static Panel CreateVideosPanel() => FilesItemsPanel.Build();

        // The usage-statistics parts: chart header on the toggle, one line per sticker.
        private static Control CreateStatToggleContent() => BuildChartHeader(new NameScope());
        private static Panel CreateUsageStatisticPanel() => (Panel)BuildVerticalStackPanel();
        private static Control CreateUsageStatisticItem() => BuildItemText();

        /// <summary>
        /// The main-photo mark of a photo tile shows when the task's main photo number is the
        /// photo's own number.
        /// </summary>
        private static IMultiValueConverter CreateSetMainPhotoMenuVisible() =>
            new FuncMultiValueConverter<object?, bool>(values =>
            {
                var list = values.ToList();
                return list.Count == 2 && list[0] is IConvertible && list[1] is IConvertible
                       && Convert.ToInt64(list[0]) == Convert.ToInt64(list[1]);
            });
    }
}
