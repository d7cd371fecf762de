// Stand-in for the task server client library CerebellumRestLib (not served by any registry):
// the enums and small helpers that the IxleZo client uses, with the names its call sites use.
using System;

namespace CerebellumRestLib.Models.Enums
{
    /// <summary>Kind of a task file. Holds every spelling that the client's call sites use (its parts were written against
    /// different versions of this enum); the stand-in stores Photo, Video, Audio and File.</summary>
    public enum FileType
    {
        Unknown = 0,
        Photo = 1,
        Video = 2,
        Audio = 3,
        File = 4,
        Record = 5,
        Voice = 6,
        Image = Photo,
        Sound = Audio,
        Other = File,
        Any = 10,
        Unknow = 11,
        Document = 12,
        Attachment = 13,
        VideoTrack = 14,
        PHOTO = 15,
        VIDEO = 16,
        AUDIO = 17,
        FILE = 18,
        IMAGE = 19,
        DOCUMENT = 20,
        SOUND = 21,
        DifFile = 22,
        Examination = 23,
        Prescription = 24,
        PrescriptionPlan = 25,
        TaskOrder = 26,
        Undefined = 27,
        audio = Audio,
        file = File,
        photo = Photo,
        video = Video,
    }

    /// <summary>Role of a user on the task server, with every role name the client's call sites use.</summary>
    public enum UserRole
    {
        Undefined = 0,
        SuperAdmin = 1,
        Admin = 2,
        Administrator = 3,
        Manager = 4,
        Executor = 5,
        Client = 6,
        HeadOfDepartment = 7,
        Specialist = 8,
        Operator = 9,
        Dispatcher = 10,
        Adminstrator = 11,
        ClusterAdmin = 12,
        ClusterEditor = 13,
        Contractor = 14,
        ContractorAdministrator = 15,
        ContractorExecutor = 16,
        ContractorOrganization = 17,
        DBA = 18,
        Developer = 19,
        DispatchAdministrator = 20,
        DispatcherAdmin = 21,
        DispatcherOperator = 22,
        EquipmentManager = 23,
        ExecutorIC = 24,
        ICChief = 25,
        ICWorker = 26,
        MasterOGM = 27,
        Methodist = 28,
        Organization = 29,
        OrganizationSuperviser = 30,
        Parasitism = 31,
        PositionHolder = 32,
        Promoter = 33,
        PublicClient = 34,
        ServicingOperator = 35,
        StatePowerOrgAdmin = 36,
        SuperAdministrator = 37,
        SuperUser = 38,
        SupportAdministrator = 39,
        SystemAdministrator = 40,
        TaskOperator = 41,
        employee = 42,
        manager = 43,
        Сontroller = 44,
    }

    /// <summary>Stage (stadium) of a task; the numbers are the stadium ids the client lists (0 rejected, 1 in progress, 2 done).</summary>
    public enum TaskConfirmedType
    {
        Denied = 0,
        InWork = 1,
        Done = 2,
    }

    /// <summary>Stage filter of a task list, with the same numbers as TaskConfirmedType.</summary>
    public enum TaskStatusLifeCycle
    {
        Denied = 0,
        InWork = 1,
        Done = 2,
    }


}
