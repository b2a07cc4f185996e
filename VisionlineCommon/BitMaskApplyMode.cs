/*
 * Names three ways to apply a bit mask: none, set or clear. Each member carries a
 * CommandDescription label for LabelTypeConverter.
 */
using System.ComponentModel;

namespace VisionlineCommon
{
    [TypeConverter(typeof(DelegateBinding.LabelTypeConverter))]
    public enum BitMaskApplyMode
    {
        [DelegateBinding.CommandDescription("None")]
        None,
        [DelegateBinding.CommandDescription("Set")]
        Set,
        [DelegateBinding.CommandDescription("Clear")]
        Clear
    }
}
