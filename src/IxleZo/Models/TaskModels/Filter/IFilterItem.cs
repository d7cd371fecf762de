/*
 * Declares the filter categories and the shape of one entry in a filter list.
 */
namespace IxleZo.Models.TaskModels.Filter
{
    public enum EFilterType
    {
        /// <summary>
        /// Org is 1, so Contract is 7 and a default 0 is no named category.
        /// </summary>
        Org = 1,
        Performer,
        Stages,
        Priority,
        WorkType,
        CreaterUser,
        Contract
    }

    interface IFilterItem
    {
        int ID { get; set; }
        string Name { get; }
        /// <summary>
        /// Nullable, so an entry can be checked, unchecked or undetermined.
        /// </summary>
        bool? IsChecked { get; set; }
        EFilterType TypeFilter { get; set; }
        object Data { get; set; }

        int Count { get; set; }
    }
}
