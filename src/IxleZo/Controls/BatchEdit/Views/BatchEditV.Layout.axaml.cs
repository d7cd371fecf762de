/*
 * Builds the batch-edit window's whole visual tree in code. It sets the window's properties, then
 * lays out a root grid with a header showing the selected-task count, a group of main-field rows,
 * a scrollable list of custom fields, and Save and Cancel buttons. Local helper functions create
 * group boxes, checkboxes and comboboxes, each bound to a view-model path or to a localization
 * resource looked up by key. Item templates and item panels come from the class's Build* methods.
 * Named controls go into a new NameScope, which is attached to the window and completed only after
 * the whole tree is built.
 */
using System;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.DateTimePicker;
using Newtonsoft.Json;
using ReactiveUI;
using Avalonia;
using Avalonia.Markup.Xaml;
using Mapsui.Utilities;
using Object = System.Object;

namespace IxleZo.Controls.BatchEdit.Views
{
        public partial class  BatchEditV   : Window 
    {
        /// <summary>
        /// Bindings here that set no Source resolve against the window's DataContext. They
        /// therefore show data only once a view model is assigned, and the layout itself does not
        /// depend on one.
        /// </summary>
        private void PopulateLayout()
        {
            var nameScope = new NameScope();
            // The localization object is fetched once and used as the Source of every localized
            // binding below.
            var localization = this.FindResource("LocalizationService");

            // Builds an indexer path, so the key "Save" becomes the path "[Save]" and the text
            // comes from the localization object's indexer. The binding is OneWay because a label
            // is never written back.
            Binding Localized(string key) => new Binding("[" + key + "]")
            {
                Source = localization,
                Mode = BindingMode.OneWay
            };

            // The group box's look comes from the "GroupBox" style class. Its header is a semibold
            // TextBlock whose text is localized by the given key.
            HeaderedContentControl CreateGroupBox(string headerKey)
            {
                var groupBox = new HeaderedContentControl
                {
                    BorderBrush = new ImmutableSolidColorBrush(0xFFDEDEDE)
                };
                groupBox.Classes.Add("GroupBox");
                var headerText = new TextBlock { FontWeight = FontWeight.SemiBold };
                headerText.Bind(TextBlock.TextProperty, Localized(headerKey));
                groupBox.Header = headerText;
                return groupBox;
            }

            // The checked state binds to a view-model path and the caption to a localization key.
            // Callers may add further bindings, such as IsEnabled, to the returned box.
            CheckBox CreateCheckBox(string checkedPath, string textKey)
            {
                var checkBox = new CheckBox();
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
                checkBox.Bind(ContentControl.ContentProperty, Localized(textKey));
                return checkBox;
            }

            // The item template ignores its arguments and calls itemBuilder for each generated
            // item. The built control receives the item as its DataContext, so its bindings
            // resolve relative to that item. The enabled path and the selected path are separate,
            // and selectedMode lets each caller choose Default or TwoWay for the selection.
            Combobox.Combobox CreateCombobox(string itemsPath, string enabledPath, string selectedPath,
                BindingMode selectedMode, Func<Control> itemBuilder, Func<Panel> panelBuilder)
            {
                var combobox = new Combobox.Combobox
                {
                    Margin = new Thickness(0, 2, 0, 0),
                    Padding = new Thickness(5, 0, 0, 0),
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => itemBuilder()),
                    ItemsPanel = new FuncTemplate<Panel>(panelBuilder)
                };
                combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
                combobox.Bind(IsEnabledProperty, new Binding(enabledPath));
                combobox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = selectedMode });
                return combobox;
            }

            // The window title follows the localization resource, so it changes whenever the
            // indexer reports a change.
            this.Bind(TitleProperty, Localized("TitleBatchEditSelectedTasks"));
            Width = 700;
            Height = 800;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://IxleZo/Assets/icon.ico")));
            Name = "batchEditView";
            // The window registers itself under its own name in the scope, alongside the named
            // checkboxes registered below.
            nameScope.Register("batchEditView", this);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Both columns use the default star width, so each takes half the width. The rows are
            // an auto-sized header, a star-sized body that takes the remaining height, and an
            // auto-sized button row.
            var rootGrid = new Grid { Margin = new Thickness(5) };
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition());
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition());
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            rootGrid.RowDefinitions.Add(new RowDefinition());
            rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Content = rootGrid;

            // Header with the number of selected tasks
            var header = new TextBlock();
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetColumnSpan(header, 2);
            // The header is made of three inlines: the localized title, a literal space, and the
            // count. For example, with TasksCount at 5 it reads as the title followed by " 5".
            var titleRun = new Run();
            titleRun.Bind(Run.TextProperty, Localized("BatchSelectedTasks"));
            header.Inlines.Add(titleRun);
            header.Inlines.Add(" ");
            var countRun = new Run();
            countRun.Bind(Run.TextProperty, new Binding("TasksCount") { Mode = BindingMode.OneWay });
            header.Inlines.Add(countRun);
            rootGrid.Children.Add(header);

            // Main fields
            var mainGroup = CreateGroupBox("MainFields");
            Grid.SetRow(mainGroup, 1);
            Grid.SetColumn(mainGroup, 0);
            rootGrid.Children.Add(mainGroup);

            // Seven auto-sized rows, one for each field panel added below with rows 0 to 6.
            var mainGrid = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            for (var row = 0; row < 7; row++)
                mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            mainGroup.Content = mainGrid;

            var statePanel = new StackPanel();
            Grid.SetRow(statePanel, 0);
            // The stage combobox's enabled state comes from CanAssignStage, not from this
            // checkbox, so ticking State does not by itself unlock the selector.
            statePanel.Children.Add(CreateCheckBox("NeedChangeStatus", "State"));
            statePanel.Children.Add(CreateCombobox("Stages", "CanAssignStage", "SelectedStage",
                BindingMode.Default, BuildStageItem, BuildStageItemsPanel));
            mainGrid.Children.Add(statePanel);

            var priorityPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(priorityPanel, 1);
            priorityPanel.Children.Add(CreateCheckBox("NeedChangePriority", "Priority"));
            // Here the checkbox's own path, NeedChangePriority, also enables the combobox, so
            // ticking the box unlocks the priority choice. The same pattern is used for work type.
            priorityPanel.Children.Add(CreateCombobox("Priorities", "NeedChangePriority", "SelectedPriority",
                BindingMode.TwoWay, BuildPriorityItem, BuildPriorityItemsPanel));
            mainGrid.Children.Add(priorityPanel);

            var workTypePanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(workTypePanel, 2);
            workTypePanel.Children.Add(CreateCheckBox("NeedChangeWorkType", "WorkType"));
            workTypePanel.Children.Add(CreateCombobox("WorkTypes", "NeedChangeWorkType", "SelectedWorkType",
                BindingMode.TwoWay, BuildWorkTypeItem, BuildWorkTypeItemsPanel));
            mainGrid.Children.Add(workTypePanel);

            var deadlinePanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(deadlinePanel, 3);
            Grid.SetColumn(deadlinePanel, 0);
            // The deadline checkbox is named and registered so it can be looked up by name. Its
            // enabled state comes from DeadlineIsActive.
            var deadlineCheckBox = CreateCheckBox("NeedChangeDeadline", "Deadline");
            deadlineCheckBox.Name = "NeedChangeDeadline";
            nameScope.Register("NeedChangeDeadline", deadlineCheckBox);
            deadlineCheckBox.Bind(IsEnabledProperty, new Binding("DeadlineIsActive"));
            deadlinePanel.Children.Add(deadlineCheckBox);
            // The format shows day.month.year and then a 24-hour time with seconds.
            var deadlinePicker = new DateTimePicker.DateTimePicker
            {
                Margin = new Thickness(0, 2, 0, 0),
                FormatString = "dd.MM.yyyy HH:mm:ss"
            };
            // The picker is enabled only while the NeedChangeDeadline checkbox is ticked. This
            // forms a chain: DeadlineIsActive enables the checkbox, and the checkbox enables the
            // picker.
            deadlinePicker.Bind(IsEnabledProperty, new Binding("NeedChangeDeadline"));
            deadlinePicker.Bind(DateTimePicker.DateTimePicker.DateTimeProperty, new Binding("SelectedDeadLine"));
            deadlinePanel.Children.Add(deadlinePicker);
            mainGrid.Children.Add(deadlinePanel);

            var stadiumPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(stadiumPanel, 4);
            Grid.SetColumn(stadiumPanel, 1);
            // The stadium checkbox is enabled by StageIsActive, while its combobox is enabled by
            // CanChangeStadium.
            var stadiumCheckBox = CreateCheckBox("NeedChangeStadium", "Stadium");
            stadiumCheckBox.Name = "NeedChangeStadium";
            nameScope.Register("NeedChangeStadium", stadiumCheckBox);
            stadiumCheckBox.Bind(IsEnabledProperty, new Binding("StageIsActive"));
            stadiumPanel.Children.Add(stadiumCheckBox);
            stadiumPanel.Children.Add(CreateCombobox("Stadiums", "CanChangeStadium", "SelectedStadium",
                BindingMode.Default, BuildStadiumItem, BuildStadiumItemsPanel));
            mainGrid.Children.Add(stadiumPanel);

            var organisationPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(organisationPanel, 5);
            Grid.SetColumn(organisationPanel, 0);
            var organisationCheckBox = CreateCheckBox("NeedChangeOrg", "Organization");
            organisationCheckBox.Name = "NeedChangeOrg";
            nameScope.Register("NeedChangeOrg", organisationCheckBox);
            organisationPanel.Children.Add(organisationCheckBox);
            // The organisation selector is enabled by CanAssignOrg and writes the selection back
            // TwoWay to SelectedOrg.
            organisationPanel.Children.Add(CreateCombobox("AvailableOrganisations", "CanAssignOrg", "SelectedOrg",
                BindingMode.TwoWay, BuildOrganisationItem, BuildOrganisationItemsPanel));
            mainGrid.Children.Add(organisationPanel);

            var performerPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(performerPanel, 6);
            Grid.SetColumn(performerPanel, 1);
            var performerCheckBox = CreateCheckBox("NeedChangePerformer", "Performer");
            performerCheckBox.Name = "NeedChangePerformer";
            nameScope.Register("NeedChangePerformer", performerCheckBox);
            // The performer checkbox is enabled only while NeedChangeOrg is true, so a performer
            // change can be chosen only together with an organisation change.
            performerCheckBox.Bind(IsEnabledProperty, new Binding("NeedChangeOrg"));
            performerPanel.Children.Add(performerCheckBox);
            performerPanel.Children.Add(CreateCombobox("AvailablePerformers", "CanAssignPerformer", "SelectedPerformer",
                BindingMode.TwoWay, BuildPerformerItem, BuildPerformerItemsPanel));
            mainGrid.Children.Add(performerPanel);

            // Custom fields
            var customGroup = CreateGroupBox("CustomFields");
            Grid.SetRow(customGroup, 1);
            Grid.SetColumn(customGroup, 1);
            rootGrid.Children.Add(customGroup);

            // Vertical scrolling appears only when the custom fields overflow. Horizontal
            // scrolling is disabled, so items are constrained to the group's width.
            var customScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            customGroup.Content = customScroll;

            // Each custom field is built by BuildCustomFieldItem and laid out by the panel from
            // BuildCustomFieldsItemsPanel. The right margin keeps the items clear of the vertical
            // scrollbar.
            var customFields = new ItemsControl
            {
                Margin = new Thickness(0, 0, 5, 0),
                ItemsPanel = new FuncTemplate<Panel>(BuildCustomFieldsItemsPanel),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCustomFieldItem())
            };
            customFields.Bind(ItemsControl.ItemsSourceProperty, new Binding("CustomFields"));
            customScroll.Content = customFields;

            // Save / cancel
            var buttonsPanel = new StackPanel
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal
            };
            // The buttons sit in the bottom row of the right-hand column and are right-aligned.
            Grid.SetRow(buttonsPanel, 2);
            Grid.SetColumn(buttonsPanel, 1);
            rootGrid.Children.Add(buttonsPanel);

            // The window passes itself as the command parameter, so SaveCmd receives this window
            // instance when it runs. Cancel is wired the same way.
            var saveButton = new Button { CommandParameter = this };
            saveButton.Bind(ContentControl.ContentProperty, Localized("Save"));
            saveButton.Bind(Button.CommandProperty, new Binding("SaveCmd"));
            buttonsPanel.Children.Add(saveButton);

            var cancelButton = new Button
            {
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                CommandParameter = this
            };
            cancelButton.Bind(ContentControl.ContentProperty, Localized("Cancel"));
            // CancelCmd resolves from the DataContext just like SaveCmd, and it also receives the
            // window as its parameter.
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelCmd"));
            buttonsPanel.Children.Add(cancelButton);

            // The scope is attached to the window only after every Register call above. Complete
            // then marks it as finished, so names can be looked up from this window from then on.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }

}
