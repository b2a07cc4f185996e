/*
 * Lists the bit shift directions None, Left and Right, with implicit values 0, 1 and 2.
 */
using System.ComponentModel;

namespace VisionlineCommon
{
    [TypeConverter(typeof(DelegateBinding.LabelTypeConverter))]
    public enum BitShift
    {
        [DelegateBinding.CommandDescription("None")]
        None,
        /// <summary>
        /// The label reads Shift Left, though the member name is just Left.
        /// </summary>
        [DelegateBinding.CommandDescription("Shift Left")]
        Left,
        [DelegateBinding.CommandDescription("Shift Right")]
        Right
    }
}
