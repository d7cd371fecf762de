/*
 * Holds the choices for a yes/no copy dialog: a set of on/off options for which properties to
 * copy, plus a list of file types that can each be marked for copying. The constructor sets the
 * defaults, and the bound properties let the view change them. YesCmd and NoCmd close the window
 * passed as their parameter, with a result of true or false. The caller then reads the flags and
 * CopyFiles from this object.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Controls;
using CerebellumRestLib.Models.Enums;
using IxleZo.ViewModels;
using MsBox.Avalonia.ViewModels.Commands;

namespace IxleZo.TaskCreation.ViewModels;

public class ParentCopyQuestionVM : ViewModelBase
{

    private bool _title;
    private bool _text;
    private bool _priority;
    private bool _workType;
    private bool _location;
    private bool _customFields;
    /// <summary>
    /// Controls whether the Location option can be changed; it is the inverse of the constructor's
    /// setOtherLocation.
    /// </summary>
    private bool _enabledLocation;
    private bool _serviceObject;
    private bool _performerOrganization;
    private bool _performer;
    private ICommand? _yesCmd;
    private ICommand? _noCmd;

    public ParentCopyQuestionVM( bool setOtherLocation, bool copyFiles = true)
    {
        _title = true;
        _text = true;
        _priority = true;
        _workType = true;
        _customFields = true;
        _enabledLocation = !setOtherLocation;
        // When setOtherLocation is true, Location starts unchecked and EnabledLocation is false,
        // so it also cannot be ticked. When it is false, Location starts checked and can be
        // changed.
        _location = _enabledLocation;
        _serviceObject = true;
        // The two performer options are the only ones that start off.
        _performerOrganization = false;
        _performer = false;

        // When copyFiles is false, CopyFiles is never assigned and stays null, so readers must
        // check for null.
        if (copyFiles)
        {
            // Four entries are added, one per file type, and each starts with IsCopyed true.
            CopyFiles = new List<CopyFiles>();
            CopyFiles.Add(new CopyFiles()
                { FileType = FileType.Prescription });
            CopyFiles.Add(new CopyFiles()
                { FileType = FileType.PrescriptionPlan });
            CopyFiles.Add(new CopyFiles()
                { FileType = FileType.TaskOrder });
            CopyFiles.Add(new CopyFiles()
                { FileType = FileType.Examination });
        }
    }


    public bool Title
    {
        get => _title;
        set
        {
            OnPropertyChanged(ref _title, value, () => Title);
        }
    }
    public bool Text
    {
        get => _text;
        set
        {
            OnPropertyChanged(ref _text, value, () => Text);
        }
    }
    public bool Priority
    {
        get => _priority;
        set
        {
            OnPropertyChanged(ref _priority, value, () => Priority);
        }
    }
    public bool WorkType
    {
        get => _workType;
        set
        {
            OnPropertyChanged(ref _workType, value, () => WorkType);

        }
    }
    public bool Location
    {
        get => _location;
        set
        {
            OnPropertyChanged(ref _location, value, () => Location);
        }
    }

    public bool EnabledLocation
    {
        get => _enabledLocation;
        set
        {
            OnPropertyChanged(ref _enabledLocation, value, () => EnabledLocation);
        }
    }


    public bool CustomFields
    {
        get => _customFields;
        set
        {
            OnPropertyChanged(ref _customFields, value, () => CustomFields);

        }
    }
    public bool ServiceObject
    {
        get => _serviceObject;
        set
        {
            OnPropertyChanged(ref _serviceObject, value, () => ServiceObject);
        }
    }

    public bool PerformerOrganization
    {
        get => _performerOrganization;
        set
        {
            OnPropertyChanged(ref _performerOrganization, value, () => PerformerOrganization);
        }
    }

    public bool Performer
    {
        get => _performer;
        set
        {
            OnPropertyChanged(ref _performer, value, () => Performer);
        }
    }

    public List<CopyFiles> CopyFiles { get; private set;}
    /// <summary>
    /// Created on first access and cached in _yesCmd, so the view always binds to the same command
    /// instance.
    /// </summary>
    public ICommand YesCmd => _yesCmd ??= new RelayCommand(Yes);

    private void Yes(object? obj)
    {
        // Only a Window parameter has any effect; any other parameter, including null, leaves the
        // dialog open.
        if (obj is Window window)
        {
            window.Close(true);
        }

    }
    public ICommand NoCmd => _noCmd ??= new RelayCommand(No);

    private void No(object? obj)
    {
        if (obj is Window window)
        {
            window.Close(false);
        }
    }
}

/// <summary>
/// One copyable file type together with its on/off choice; IsCopyed defaults to true.
/// </summary>
public class CopyFiles 
{

    public bool IsCopyed { get; set; } = true;
    public FileType FileType { get; set; }
}
