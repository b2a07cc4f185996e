/*
 * Defines where a parity bit sits and which parity rule applies, both labelled for
 * LabelTypeConverter.
 */
using System;
using System.ComponentModel;

namespace VisionlineCommon
{
    /// <summary>
    /// Flags lets Left and Right combine, so Both is 3 and Both.HasFlag(Left) is true.
    /// </summary>
    [TypeConverter(typeof(DelegateBinding.LabelTypeConverter))]
    [Flags]
    public enum ParityBitLocation
    {
        [DelegateBinding.CommandDescription("Left")]
        Left = 1 << 0,
        [DelegateBinding.CommandDescription("Right")]
        Right = 1 << 1,
        /// <summary>
        /// No member is 0, so a default ParityBitLocation has no name.
        /// </summary>
        [DelegateBinding.CommandDescription("Both")]
        Both = Left | Right
    }

    [TypeConverter(typeof(DelegateBinding.LabelTypeConverter))]
    public enum ParityBit
    {
        /// <summary>
        /// None is explicitly 0, the default value.
        /// </summary>
        [DelegateBinding.CommandDescription("None")]
        None = 0,
        [DelegateBinding.CommandDescription("Even")]
        Even = 1,
        [DelegateBinding.CommandDescription("Odd")]
        Odd = 2
    }
}
