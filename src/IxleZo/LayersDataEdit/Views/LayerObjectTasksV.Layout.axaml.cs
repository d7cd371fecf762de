/*
 * Builds the whole visual tree of LayerObjectTasksV in code: a narrow filter column on the left
 * and a wider column on the right holding the task list, counters, pager and action buttons.
 * BuildLayout registers a converter resource and class-based styles, assembles a two-column,
 * three-row grid from the Build helpers, then attaches and completes a name scope on the control.
 * Nearly every value is a binding resolved against the control's DataContext, except inside the
 * filter panel, whose DataContext is narrowed to FilterVM, and the work-type tree, narrowed
 * further to WorkTypes. User-facing text comes through Localized, which binds an indexer path on
 * the application-wide LocalizationService resource instead of holding fixed strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using IxleZo.Views.Filter;
using System;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerObjectTasksV : UserControl
    {
        /// <summary>
        /// Resources.Add throws when the key already exists, so this must run only once per control
        /// instance.
        /// </summary>
        private void BuildLayout()
        {
            // The scope is created before the content because BuildTaskActions receives it, but it
            // is attached to the control only after Content is set, at the end of this method.
            var nameScope = new NameScope();

            // Registered in this control's own Resources under a string key, so elements inside
            // this control can look the converter up by that key.
            Resources.Add("DrawingColorToMediaColorConverter", CreateDrawingColorToMediaColorConverter());

            // Class selectors apply these styles only to TextBlocks whose Classes contain the
            // matching name. TextblockStyle and TextblockStatusStyle differ only in margin: 5 on
            // the left and nothing on the right, versus 3 on both sides.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("TextblockStyle"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(5, 1, 0, 0)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("TextblockStatusStyle"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(3, 1, 3, 0)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });
            // Images carrying the ImageStyle class are fixed to a 20 by 20 box.
            Styles.Add(new Style(x => x.OfType<Image>().Class("ImageStyle"))
            {
                Setters = { new Setter(Layoutable.WidthProperty, 20d), new Setter(Layoutable.HeightProperty, 20d) }
            });
            // A Setter whose value is a Binding applies that binding rather than a fixed value, so
            // TextBlocks with the DeadLineNull class show the localized empty-deadline text. A
            // local Text value on such a TextBlock takes precedence over this style setter.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("DeadLineNull"))
            {
                Setters =
                {
                    new Setter(TextBlock.TextProperty, Localized("[DeadlineTimerStringEmptyDeadline]"))
                }
            });
            // No class selector here: every Expander under this control, including all the filter
            // sections, gets a minimum width of 200 and stretches horizontally.
            Styles.Add(new Style(x => x.OfType<Expander>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinWidthProperty, 200d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                }
            });

            // Once both minimums are met, the columns share the width 1:2; for example, 900 pixels
            // gives 300 to the filters and 600 to the tasks, while below 630 the minimum widths
            // decide instead. Row 0 takes the height left over, and rows 1 and 2 size to their
            // content. The GridSplitter spans all three rows and sits, 2 pixels wide, on the left
            // edge of column 1, so dragging it moves the boundary between the columns. Each helper
            // sets its own row and column, so the order of Children only affects drawing order.
            Content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 210 },
                    new ColumnDefinition(2, GridUnitType.Star) { MinWidth = 420 }
                },
                RowDefinitions = new RowDefinitions("*,Auto,Auto"),
                Children =
                {
                    BuildFilterPanel(),
                    new GridSplitter
                    {
                        [Grid.RowProperty] = 0,
                        [Grid.RowSpanProperty] = 3,
                        [Grid.ColumnProperty] = 1,
                        Width = 2,
                        ResizeDirection = GridResizeDirection.Columns,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Left
                    },
                    BuildTaskList(),
                    BuildPager(),
                    BuildTaskCounters(),
                    BuildTaskActions(nameScope)
                }
            };

            // Attaching the scope makes this control the root for name lookups in the tree built
            // above.
            NameScope.SetNameScope(this, nameScope);
            // Complete marks the scope as finished, so lookups waiting on it can resolve and later
            // registrations are not accepted; that is why it comes last.
            nameScope.Complete();
        }

        /// <summary>
        /// Builds the left column: a scrolling stack of filter sections and an Apply button kept
        /// below the scroller. The controls only write the chosen values into FilterVM; nothing
        /// here runs the filter, which is left to ApplyFilterCmd.
        /// </summary>
        private Grid BuildFilterPanel()
        {
            // Six Auto rows, one per child: the title followed by five Expanders. Auto rows let
            // the grid grow as sections expand, and the ScrollViewer that holds it supplies the
            // scrolling.
            var filters = new Grid
            {
                Margin = new Thickness(2),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        // The title uses a binding rather than a fixed Text, so it follows the
                        // localization source like every other label here.
                        [Grid.RowProperty] = 0,
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.TextProperty] = Localized("[Filters]")
                    },
                    new Expander
                    {
                        [Grid.RowProperty] = 1,
                        Margin = new Thickness(0, 2, 0, 0),
                        IsExpanded = false,
                        Header = LocalizedText("[TaskParameters]"),
                        Content = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,Auto"),
                            Children =
                            {
                                new Grid
                                {
                                    // Each checkbox is wrapped in its own one-cell Grid placed in
                                    // a row of the parent grid; column 0 is the only column that
                                    // grid has.
                                    [Grid.RowProperty] = 0,
                                    [Grid.ColumnProperty] = 0,
                                    Children =
                                    {
                                        new CheckBox
                                        {
                                            // IsChecked binds two-way by default in Avalonia, so
                                            // ticking the box writes Favorite on FilterVM, and a
                                            // change in FilterVM updates the box.
                                            Margin = new Thickness(4, 5, 0, 0),
                                            [!ContentControl.ContentProperty] = Localized("[OnlyFavoriteTasks]"),
                                            [!ToggleButton.IsCheckedProperty] = new Binding("Favorite")
                                        }
                                    }
                                },
                                new Grid
                                {
                                    [Grid.RowProperty] = 1,
                                    [Grid.ColumnProperty] = 0,
                                    Children =
                                    {
                                        new CheckBox
                                        {
                                            // Same pattern for IsParent, with a margin matching
                                            // the favorite checkbox so the two line up.
                                            Margin = new Thickness(4, 5, 0, 0),
                                            [!ContentControl.ContentProperty] = Localized("[TaskIsParent]"),
                                            [!ToggleButton.IsCheckedProperty] = new Binding("IsParent")
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new Expander
                    {
                        [Grid.RowProperty] = 2,
                        IsExpanded = true,
                        Header = LocalizedText("[Stages]"),
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Stages"),
                            Margin = new Thickness(5, 0, 0, 3),
                            ItemTemplate = new DataTemplate { Content = CreateStageItemContent() }
                        }
                    },
                    new Expander
                    {
                        [Grid.RowProperty] = 3,
                        IsExpanded = false,
                        Header = LocalizedText("[Priorities]"),
                        Content = new ItemsControl
                        {
                            Margin = new Thickness(5, 0, 0, 0),
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Priorites"),
                            ItemTemplate = new DataTemplate { Content = CreatePriorityItemContent() }
                        }
                    },
                    new Expander
                    {
                        [Grid.RowProperty] = 4,
                        IsExpanded = false,
                        Header = LocalizedText("[WorkTypes]"),
                        Content = new Grid
                        {
                            [!StyledElement.DataContextProperty] = new Binding("WorkTypes"),
                            RowDefinitions = new RowDefinitions("Auto,*"),
                            Children =
                            {
                                new FilterItemSearchV
                                {
                                    // Inside this grid the DataContext is FilterVM.WorkTypes, so
                                    // both the search box and the tree below bind against that
                                    // object rather than FilterVM itself.
                                    [Grid.RowProperty] = 0,
                                    Margin = new Thickness(5, 0, 0, 0),
                                    [!FilterItemSearchV.WatermarkProperty] = Localized("[SearchWorkType]")
                                },
                                new TreeView
                                {
                                    [Grid.RowProperty] = 1,
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("View"),
                                    BorderThickness = new Thickness(0),
                                    Margin = new Thickness(10, 0, 0, 0),
                                    Styles =
                                    {
                                        new Style(x => x.OfType<TreeViewItem>())
                                        {
                                            // Binding IsExpanded two-way to each node's IsOpened
                                            // keeps the expansion state on the node objects: the
                                            // view model can open or close branches, and user
                                            // toggles are written back. TreeDataTemplate takes
                                            // each node's children from that node's own View, so
                                            // the tree recurses to any depth and stops wherever
                                            // View yields no items.
                                            Setters =
                                            {
                                                new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsOpened") { Mode = BindingMode.TwoWay })
                                            }
                                        }
                                    },
                                    ItemTemplate = new TreeDataTemplate
                                    {
                                        ItemsSource = new Binding("View"),
                                        Content = CreateWorkTypeItemContent()
                                    }
                                }
                            }
                        }
                    },
                    new Expander
                    {
                        [Grid.RowProperty] = 5,
                        [!HeaderedContentControl.HeaderProperty] = Localized("[Stadiums]"),
                        IsExpanded = true,
                        Content = new StackPanel
                        {
                            Margin = new Thickness(10, 0, 0, 0),
                            Children =
                            {
                                new RadioButton
                                {
                                    // All four radio buttons share one GroupName, so checking one
                                    // clears the others. Each writes its own boolean on FilterVM
                                    // through a two-way IsChecked binding, so choosing a stadium
                                    // through these controls leaves only the chosen flag true.
                                    GroupName = "LayerTaskStadiums",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsCheckedInWork"),
                                    [!ContentControl.ContentProperty] = Localized("[StadiumInProgress]")
                                },
                                new RadioButton
                                {
                                    Margin = new Thickness(0, 2, 0, 0),
                                    GroupName = "LayerTaskStadiums",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsCheckedCompleted"),
                                    [!ContentControl.ContentProperty] = Localized("[StadiumDone]")
                                },
                                new RadioButton
                                {
                                    Margin = new Thickness(0, 2, 0, 0),
                                    GroupName = "LayerTaskStadiums",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsCheckedDenied"),
                                    [!ContentControl.ContentProperty] = Localized("[StadiumRejected]")
                                },
                                new RadioButton
                                {
                                    Margin = new Thickness(0, 2, 0, 0),
                                    GroupName = "LayerTaskStadiums",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsCheckedAll"),
                                    [!ContentControl.ContentProperty] = Localized("[RespondedTypeAll]")
                                }
                            }
                        }
                    }
                }
            };

            // The outer grid spans all three rows of column 0 and narrows the DataContext to
            // FilterVM. Every binding inside filters, including the Apply command, therefore
            // resolves against that object.
            return new Grid
            {
                [Grid.ColumnProperty] = 0,
                [Grid.RowProperty] = 0,
                [Grid.RowSpanProperty] = 3,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!StyledElement.DataContextProperty] = new Binding("FilterVM"),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new ScrollViewer
                    {
                        // Vertical scrolling appears only when the expanded sections need more
                        // height than row 0, which gets whatever the Apply row leaves.
                        [Grid.RowProperty] = 0,
                        Margin = new Thickness(5, 0, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = filters
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Margin = new Thickness(0, 5, 0, 0),
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                // ApplyFilterCmd is looked up on FilterVM, not on the control's
                                // own DataContext, because of the DataContext binding on the outer
                                // grid.
                                [!Button.CommandProperty] = new Binding("ApplyFilterCmd"),
                                [!ContentControl.ContentProperty] = Localized("[Apply]")
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the task list in the top-right cell. SelectedItem binds two-way by default, so a
        /// selection updates SelectedTask, and setting SelectedTask in the view model selects that
        /// item; the Open button reads the same property.
        /// </summary>
        private ListBox BuildTaskList()
        {
            // The items panel and item template come from CreateTaskListPanelContent and
            // CreateTaskItemContent.
            var taskList = new ListBox
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(7, 0, 0, 0),
                [!ItemsControl.ItemsSourceProperty] = new Binding("RelatedTasks"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTask"),
                ItemsPanel = new ItemsPanelTemplate { Content = CreateTaskListPanelContent() },
                ItemTemplate = new DataTemplate { Content = CreateTaskItemContent() }
            };
            // With horizontal scrolling disabled, items are constrained to the list's visible
            // width, so wrapping TextBlocks such as those with TextblockStyle wrap instead of
            // making the list wider.
            ScrollViewer.SetHorizontalScrollBarVisibility(taskList, ScrollBarVisibility.Disabled);
            return taskList;
        }

        /// <summary>
        /// The pager shares row 2 with the action buttons from BuildTaskActions; it is aligned left
        /// and they are aligned right. The page number box is a fixed 30 wide, so the arrows do not
        /// move as the number changes. The TotalPages label gets a trailing colon from its
        /// StringFormat, so a localized text X is shown as "X:", followed by Pages.
        /// </summary>
        private StackPanel BuildPager()
        {
            return new StackPanel
            {
                Margin = new Thickness(7, 0, 0, 0),
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 2,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new Button
                    {
                        // Both arrows run MovePageCmd and differ only in CommandParameter, "back"
                        // or "forward"; the command decides what each one does. The back arrow
                        // reuses the arrow_right_circle image rotated 180 degrees. If that
                        // resource is missing or is not an IImage, the as cast leaves Source null
                        // and the button shows no icon.
                        Height = 24,
                        Padding = new Thickness(4),
                        [!Button.CommandProperty] = new Binding("MovePageCmd"),
                        CommandParameter = "back",
                        Content = new Image
                        {
                            Margin = new Thickness(0),
                            Source = FindAppResource("arrow_right_circle") as IImage,
                            Stretch = Stretch.Uniform,
                            RenderTransform = TransformOperations.Parse("rotate(180deg)")
                        }
                    },
                    new TextBlock
                    {
                        Margin = new Thickness(3, 0, 3, 0),
                        Width = 30,
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("Page")
                    },
                    new Button
                    {
                        Height = 24,
                        Padding = new Thickness(4),
                        [!Button.CommandProperty] = new Binding("MovePageCmd"),
                        CommandParameter = "forward",
                        Content = new Image
                        {
                            Margin = new Thickness(0),
                            Source = FindAppResource("arrow_right_circle") as IImage,
                            Stretch = Stretch.Uniform
                        }
                    },
                    new StackPanel
                    {
                        Margin = new Thickness(3, 0, 0, 0),
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { [!TextBlock.TextProperty] = Localized("[TotalPages]", "{0}:") },
                            new TextBlock
                            {
                                Margin = new Thickness(2, 0, 0, 0),
                                [!TextBlock.TextProperty] = new Binding("Pages") { Mode = BindingMode.OneWay }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The counters sit in row 1, between the list and the pager and action row, aligned right.
        /// </summary>
        private StackPanel BuildTaskCounters()
        {
            return new StackPanel
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 2,
                Margin = new Thickness(7, 0, 5, 3),
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    new StackPanel
                    {
                        // Shows loaded versus total as "loaded/total"; for example, 25 items in
                        // RelatedTasks and a TasksCount of 140 read "25/140". The total is a
                        // link-styled button that runs LoadAllTaskCmd, and the count of checked
                        // tasks and the select-loaded link follow it.
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            LocalizedText("[TasksLoaded]"),
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("RelatedTasks.Count") },
                            new TextBlock { Text = "/" },
                            new Button
                            {
                                Classes = { "link" },
                                [!ContentControl.ContentProperty] = new Binding("TasksCount") { Mode = BindingMode.OneWay },
                                [!Button.CommandProperty] = new Binding("LoadAllTaskCmd")
                            }
                        }
                    },
                    new StackPanel
                    {
                        Margin = new Thickness(3, 0, 0, 0),
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            LocalizedText("[BatchSelectedTasks]"),
                            new TextBlock { [!TextBlock.TextProperty] = new Binding("CheckedTasksCount") { Mode = BindingMode.OneWay } }
                        }
                    },
                    new Button
                    {
                        Margin = new Thickness(3, 0, 0, 0),
                        Classes = { "link" },
                        [!ContentControl.ContentProperty] = Localized("[MenuSelectLoadedTask]"),
                        [!Button.CommandProperty] = new Binding("CheckAllLoadedCommand")
                    }
                }
            };
        }

        /// <summary>
        /// Builds the right-hand action area of row 2: a split button for batch operations and an
        /// Open button for the selected task.
        /// </summary>
        private StackPanel BuildTaskActions(INameScope nameScope)
        {
            // The flyout opens below the split button and holds the secondary batch actions;
            // clicking the main part of the split button runs BatchEditCommand directly.
            var batchActions = new MenuFlyout
            {
                Placement = PlacementMode.Bottom,
                Items =
                {
                    new MenuItem
                    {
                        // Delete runs BatchDeleteCommand without a parameter. The export item
                        // passes the control itself as CommandParameter: a Binding with a Source
                        // and no Path yields the source object, so the command receives this view
                        // rather than data.
                        [!HeaderedSelectingItemsControl.HeaderProperty] = Localized("[BatchDeleteSelected]"),
                        [!MenuItem.CommandProperty] = new Binding("BatchDeleteCommand")
                    },
                    new MenuItem
                    {
                        [!HeaderedSelectingItemsControl.HeaderProperty] = Localized("[ExportFilesButton]"),
                        [!MenuItem.CommandProperty] = new Binding("ExportFilesCmd"),
                        [!MenuItem.CommandParameterProperty] = new Binding
                        {
                            Source = this
                        }
                    }
                }
            };

            // The Open button passes the current SelectedTask as its parameter, and that value is
            // null when nothing is selected.
            return new StackPanel
            {
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 2,
                Margin = new Thickness(7, 0, 5, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        // Binding IsEnabled on the Border disables everything inside it, so when
                        // ShowGroupActionsPanel is false neither the main button nor its flyout
                        // can be used. OneWay means the control never writes the value back.
                        [!InputElement.IsEnabledProperty] = new Binding("ShowGroupActionsPanel") { Mode = BindingMode.OneWay },
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Child = new SplitButton
                        {
                            [!ContentControl.ContentProperty] = Localized("[BatchEditSelected]"),
                            [!SplitButton.CommandProperty] = new Binding("BatchEditCommand"),
                            Flyout = batchActions
                        }
                    },
                    new Button
                    {
                        Margin = new Thickness(5, 0, 0, 0),
                        [!Button.CommandProperty] = new Binding("OpenCmd"),
                        [!Button.CommandParameterProperty] = new Binding("SelectedTask"),
                        [!ContentControl.ContentProperty] = Localized("[Open]")
                    }
                }
            };
        }

        /// <summary>
        /// Searches the application-level resources; when there is no Application.Current, the
        /// null-conditional returns null instead of throwing.
        /// </summary>
        private static object FindAppResource(string key) => Application.Current?.FindResource(key);

        /// <summary>
        /// Builds a one-way binding to the LocalizationService application resource with an indexer
        /// path such as "[Filters]", so the displayed text is whatever the service's indexer
        /// returns for that key. stringFormat is applied to that result, as "{0}:" is for the page
        /// total, and null leaves the result unchanged. A new Binding is made on each call.
        /// </summary>
        private static Binding Localized(string path, string stringFormat = null) => new Binding
        {
            Source = FindAppResource("LocalizationService"),
            Mode = BindingMode.OneWay,
            Path = path,
            StringFormat = stringFormat
        };

        /// <summary>
        /// Wraps Localized in a new TextBlock for places that need a control rather than a bare
        /// binding. Each call returns a separate TextBlock, because one control cannot sit in two
        /// places in the tree.
        /// </summary>
        private static TextBlock LocalizedText(string path) => new TextBlock
        {
            [!TextBlock.TextProperty] = Localized(path)
        };
    }
}
