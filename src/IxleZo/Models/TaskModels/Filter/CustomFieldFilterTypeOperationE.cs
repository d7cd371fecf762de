/*
 * Lists the comparisons a custom field filter can apply, from text matches to ordering and
 * emptiness checks.
 */
namespace IxleZo.Models.TaskModels.Filter
{
    public enum CustomFieldFilterTypeOperationE
    {
        /// <summary>
        /// Contains is fixed at 1, so the rest follow from StartWith at 2 up to NotEmpty at 12, and
        /// a default 0 matches no member.
        /// </summary>
        Contains = 1,
        StartWith,
        EndsWith,
        EqualString,
        Equal,
        NotEqual,
        Less,
        More,
        LessOrEqual,
        MoreOrEqual,
        Empty,
        NotEmpty
    }
}
