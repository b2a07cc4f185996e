/*
 * Lists seven card statuses, each with a CommandDescription label. Values are implicit, from 0 for
 * Cancelled up to 6 for Discarded.
 */
using System.ComponentModel;

namespace VisionlineCommon
{
    [TypeConverter(typeof(DelegateBinding.LabelTypeConverter))]
    public enum CardStatusEnum
    {
        /// <summary>
        /// Cancelled is first, so it is 0, the value an unset CardStatusEnum field holds.
        /// </summary>
        [DelegateBinding.CommandDescription("Cancelled")]
        Cancelled,
        [DelegateBinding.CommandDescription("Valid")]
        Valid,
        [DelegateBinding.CommandDescription("Overridden")]
        Overridden,
        [DelegateBinding.CommandDescription("Not Issued")]
        NotIssued,
        [DelegateBinding.CommandDescription("Expired")]
        Expired,
        [DelegateBinding.CommandDescription("Overwritten")]
        Overwritten,
        [DelegateBinding.CommandDescription("Discarded")]
        Discarded
    }
}
