/*
 * Describes the columns of a task spreadsheet and the sample rows shown for them. Each property
 * pairs header text from LocalizationService with a column position from 0 to 20, and some also
 * carry a boolean flag. The constructor exposes thirteen of these by string key in
 * FieldsDictionary and lists the two date headers in DatesFields. FillExampleValues must run after
 * construction; it rebuilds the example values of the keyed fields for each ETypeExample category,
 * using lists passed by the caller and the current user's map extent. Header text is read when an
 * instance is created, so a later language change does not alter an existing instance.
 */
using System;
using System.Collections.Generic;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Tools;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Services.ExportToExcelService;

internal class ExcelFieldsService
{
    /// <summary>
    /// Used only in FillExampleValues, to get the current user's MapExtent for the coordinates
    /// example.
    /// </summary>
    private readonly ICurrentUserProvider _currentUserProvider;

    
    /// <summary>
    /// Holds header Name values, not dictionary keys, so matching must use the localized header
    /// text.
    /// </summary>
    public List<string> DatesFields { get; }
    /// <summary>
    /// Keys are fixed strings, including the spelling "Adress", not the localized headers.
    /// ServiceObjectName, TaskId, State and the schedule fields have no key. FillExampleValues
    /// indexes this dictionary directly, so a key it uses must be present or the lookup throws
    /// KeyNotFoundException.
    /// </summary>
    public Dictionary<string, ExcelFieldInfo> FieldsDictionary { get; }

    /// <summary>
    /// The true flag is passed only for Title, WorkType and Priority, and column positions follow
    /// declaration order.
    /// </summary>
    public ExcelFieldInfo Title { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("Title"), 0, true);
    
    public ExcelFieldInfo TaskText { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("TaskText"), 1);
    
    public ExcelFieldInfo AssignedOrg { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("AssignedToOrganisation"), 2);
    
    public ExcelFieldInfo Performer { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("Performer"), 3);
    
    public ExcelFieldInfo Deadline { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("Deadline"), 4);
    
    public ExcelFieldInfo WorkType { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("WorkType"), 5, true);
    
    public ExcelFieldInfo Priority { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("Priority"), 6, true);

    public ExcelFieldInfo CreationDate { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("CreationDate"), 7);
    
    public ExcelFieldInfo Adress { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("AddressGeocoding"), 8);

    public ExcelFieldInfo Coordinates { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("TaskCoordinates"), 9);

    public ExcelFieldInfo ServiceObjectLayerId { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("ServiceObjectLayerId"), 10);

    public ExcelFieldInfo ServiceObjectLayerName { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("ServiceObjectLayerName"), 11);

    public ExcelFieldInfo ServiceObjectId { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("ServiceObject"), 12);
    
    public ExcelFieldInfo ServiceObjectName { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("ServiceObjectName"), 13);

    public ExcelFieldInfo ParentTaskId { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("ParentTask"), 14);
    /// <summary>
    /// The header is the literal "ID", not looked up, so it is the same in every language.
    /// </summary>
    public ExcelFieldInfo TaskId { get; } = new ExcelFieldInfo("ID", 15);
    
    public ExcelFieldInfo TaskNomer { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("TaskNumber"), 16);
    
    public ExcelFieldInfo State { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("State"), 17);
    
    public ExcelFieldInfo ContractTitle { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("Contract"), 18);
    
    public ExcelFieldInfo ScheduleLaunchDate { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("LaunchDate"), 19);
    
    public ExcelFieldInfo ScheduleTime { get; } = new ExcelFieldInfo(LocalizationService.Current.Loc("LaunchTime"), 20);

    /// <summary>
    /// The dictionary values are the same objects as the properties, so example values filled
    /// through a key are visible through the matching property.
    /// </summary>
    public ExcelFieldsService(ICurrentUserProvider currentUserProvider)
    {
        _currentUserProvider = currentUserProvider;
        FieldsDictionary = new Dictionary<string, ExcelFieldInfo>
        {
            { "CreationDate", CreationDate },
            { "Deadline", Deadline },
            { "Title", Title },
            { "Priority", Priority },
            { "TaskText", TaskText },
            { "WorkType", WorkType },
            { "AssignedOrg", AssignedOrg },
            { "Performer", Performer },
            { "Coordinates", Coordinates },
            { "Adress", Adress },
            { "ServiceObjectId", ServiceObjectId },
            { "ServiceObjectLayerId", ServiceObjectLayerId },
            {"ContractTitle", ContractTitle}
        };

        DatesFields = new List<string>()
        {
            CreationDate.Name,
            Deadline.Name
        };
    }

    /// <summary>
    /// Each region calls Clear before its Add calls, so calling this again replaces the examples
    /// rather than adding more. Fields are filled unevenly: some get Green, Yellow and Red, and
    /// others only some categories or Default.
    /// </summary>
    public void FillExampleValues(IEnumerable<string> priorities, IEnumerable<string> types, IEnumerable<string> orgs, IEnumerable<string> performers)
    {
        #region Example values for CreationDate

        FieldsDictionary["CreationDate"].ExampleValues.Clear();
        // The date format is dd.MM.yyyy HH:mm:ss. Green is the current time, Yellow is exactly one
        // day earlier, and Red is empty.
        FieldsDictionary["CreationDate"].ExampleValues.Add(ETypeExample.Green, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        FieldsDictionary["CreationDate"].ExampleValues.Add(ETypeExample.Yellow, $"{DateTime.Now.AddDays(-1):dd.MM.yyyy HH:mm:ss}");
        FieldsDictionary["CreationDate"].ExampleValues.Add(ETypeExample.Red, ""); //Field is empty

        #endregion

        #region Example values for Deadline

        FieldsDictionary["Deadline"].ExampleValues.Clear();
        // Green is one day ahead of the current time. For example, at 10.03.2024 12:00:00 this
        // gives 11.03.2024 12:00:00.
        FieldsDictionary["Deadline"].ExampleValues.Add(ETypeExample.Green, $"{DateTime.Now.AddDays(1):dd.MM.yyyy HH:mm:ss}");
        FieldsDictionary["Deadline"].ExampleValues.Add(ETypeExample.Yellow, ""); //Field is empty
        FieldsDictionary["Deadline"].ExampleValues.Add(ETypeExample.Red, ""); //Field is empty

        #endregion

        #region Example values for Title

        FieldsDictionary["Title"].ExampleValues.Clear();
        FieldsDictionary["Title"].ExampleValues.Add(ETypeExample.Green, LocalizationService.Current.Loc("FirstTask"));
        FieldsDictionary["Title"].ExampleValues.Add(ETypeExample.Yellow, LocalizationService.Current.Loc("SecondTask"));
        FieldsDictionary["Title"].ExampleValues.Add(ETypeExample.Red, LocalizationService.Current.Loc("ThirdTask"));

        #endregion

        #region Example values for Priority

        FieldsDictionary["Priority"].ExampleValues.Clear();
        // The whole priority sequence is passed, not one chosen item, and the same sequence goes
        // to all three categories. WorkType and Performer below follow the same pattern.
        FieldsDictionary["Priority"].ExampleValues.Add(ETypeExample.Green, priorities);
        FieldsDictionary["Priority"].ExampleValues.Add(ETypeExample.Yellow, priorities);
        FieldsDictionary["Priority"].ExampleValues.Add(ETypeExample.Red, priorities);

        #endregion

        #region Example values for TaskText

        FieldsDictionary["TaskText"].ExampleValues.Clear();
        FieldsDictionary["TaskText"].ExampleValues.Add(ETypeExample.Green, LocalizationService.Current.Loc("TaskWithCoordinates"));
        FieldsDictionary["TaskText"].ExampleValues.Add(ETypeExample.Yellow, LocalizationService.Current.Loc("TaskWithGeocodingAddress"));
        FieldsDictionary["TaskText"].ExampleValues.Add(ETypeExample.Red, LocalizationService.Current.Loc("TaskWithoutGeoreferencingPerformer"));

        #endregion

        #region Example values for WorkType

        FieldsDictionary["WorkType"].ExampleValues.Clear();
        FieldsDictionary["WorkType"].ExampleValues.Add(ETypeExample.Green, types); 
        FieldsDictionary["WorkType"].ExampleValues.Add(ETypeExample.Yellow, types); 
        FieldsDictionary["WorkType"].ExampleValues.Add(ETypeExample.Red, types);

        #endregion

        #region Example values for AssignedOrg

        FieldsDictionary["AssignedOrg"].ExampleValues.Clear();
        // AssignedOrg gets only a Default entry that holds the whole organisation sequence.
        FieldsDictionary["AssignedOrg"].ExampleValues.Add(ETypeExample.Default, orgs); 

        #endregion

        #region Example values for Performer

        FieldsDictionary["Performer"].ExampleValues.Clear();
        FieldsDictionary["Performer"].ExampleValues.Add(ETypeExample.Green, performers); 
        FieldsDictionary["Performer"].ExampleValues.Add(ETypeExample.Yellow, performers); 
        // Performer has no Red entry; its Default entry is an empty string.
        FieldsDictionary["Performer"].ExampleValues.Add(ETypeExample.Default, "");

        #endregion

        #region Example values for Coordinates

        // GetCurrentUser is called on every run, so the centroid follows whichever user is current
        // at that moment.
        var centroid = MapHelper.GetCentroind(_currentUserProvider.GetCurrentUser().MapExtent);
        FieldsDictionary["Coordinates"].ExampleValues.Clear();
        // Y is written before X. For example, X = 37.6 and Y = 55.7 produce "55.7, 37.6",
        // formatted with the current culture.
        FieldsDictionary["Coordinates"].ExampleValues.Add(ETypeExample.Green, $"{centroid.Y}, {centroid.X}");
        FieldsDictionary["Coordinates"].ExampleValues.Add(ETypeExample.Default, ""); 
        

        #endregion

        #region Example values for Address

        FieldsDictionary["Adress"].ExampleValues.Clear();
        // Adress has only a Yellow sample address, which matches the Yellow TaskText about
        // geocoding, and an empty Default. It has no Green or Red entry.
        FieldsDictionary["Adress"].ExampleValues.Add(ETypeExample.Yellow, LocalizationService.Current.Loc("AddressExample"));
        FieldsDictionary["Adress"].ExampleValues.Add(ETypeExample.Default, ""); //Field is empty

        #endregion
    }
}
