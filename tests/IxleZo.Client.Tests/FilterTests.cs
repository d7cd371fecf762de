using Avalonia.Headless.XUnit;
using CerebellumRestLib.Models.Enums;
using IxleZo.ViewModels;
using IxleZo.ViewModels.Filter;
using Xunit;

namespace IxleZo.Client.Tests;

public class FilterTests
{
    [AvaloniaFact]
    public async Task Filter_by_stage_lists_only_tasks_of_that_stage_with_the_counts()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var filter = vm.MainFilterVM;
        var stage = filter.Stages.First(w => vm.TasksVM.Tasks.Any(t => t.GetModel().StatusId == w.ID));
        try
        {
            stage.IsChecked = true;
            filter.ApplyFilterCmd.Execute().Subscribe();
            await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Count > 0 && vm.TasksVM.Tasks.All(t => t.GetModel().StatusId == stage.ID));

            Assert.Equal(vm.TasksVM.TotalTasks, filter.AllCount);
            Assert.Equal(vm.TasksVM.TotalTasks, stage.Count);
        }
        finally
        {
            stage.IsChecked = false;
            filter.ApplyFilterCmd.Execute().Subscribe();
        }
    }

    [AvaloniaFact]
    public async Task The_request_carries_the_ticked_items_of_each_list_and_the_conditions()
    {
        await TestApp.MainWindow();
        var filter = new MainFilterVM(TestApp.Services);
        await filter.ReloadFilter();
        var workType = filter.WorkTypes.GetFilterItems().First();

        filter.Stages.First().IsChecked = true;
        filter.Priorites.Last().IsChecked = true;
        workType.IsChecked = true;
        filter.FindText = " pump ";
        filter.FromDateTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        filter.SelectedStadiumIndex = 2;
        filter.AddCreaterOrganizationCmd.Execute().Subscribe();
        filter.CreaterOrganizations[0].SelectedOrganization = filter.CreaterOrganizations[0].CreaterOrganizations[0];
        var request = filter.GetRequestParameters();

        Assert.Equal(new[] { filter.Stages.First().ID }, request.StatusIds);
        Assert.Equal(new[] { filter.Priorites.Last().ID }, request.PriorityIds);
        Assert.Equal(new[] { workType.ID }, request.WorkTypeIds);
        Assert.Equal("pump", request.Search);
        Assert.Equal(1767225600, request.DateFrom);
        Assert.Null(request.DateTo);
        Assert.Equal(new[] { (int)TaskStatusLifeCycle.Done }, request.Stages);
        Assert.Equal(new[] { filter.CreaterOrganizations[0].SelectedOrganization.Id }, request.OrganizationIds);
        Assert.Null(request.AssignedUserIds);
        Assert.Null(request.CustomFields);
    }

    [AvaloniaFact]
    public async Task A_custom_field_condition_without_a_value_is_left_out_and_one_with_a_value_is_sent()
    {
        await TestApp.MainWindow();
        var filter = new MainFilterVM(TestApp.Services);
        await filter.ReloadFilter();
        filter.AddCustomFieldFilterCmd.Execute().Subscribe();
        var condition = filter.CustomFieldFilters.Single();
        condition.SelectedCustomField = condition.CustomFields.First(w => w.CustomField.Format == "string");

        Assert.Null(filter.GetRequestParameters().CustomFields);

        condition.SelectedCustomField.Value = "abc";
        var customFields = filter.GetRequestParameters().CustomFields;

        Assert.Contains("abc", customFields[condition.SelectedCustomField.CustomField.NameTranslit]);
    }
}
