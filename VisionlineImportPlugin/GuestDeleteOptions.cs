/*
 * Three guest-deletion choices, each tagged with a display label through CommandDescription, with
 * LabelTypeConverter attached for type conversion.
 */
using System.ComponentModel;
using DelegateBinding;

namespace VisionlineImportPlugin
{
    [TypeConverter(typeof(LabelTypeConverter))]
    public enum GuestDeleteOptions
    {
        [CommandDescription("Always Delete")]
        AlwaysDelete,

        [CommandDescription("Never Delete")]
        NeverDelete,

        [CommandDescription("Only Delete At Start-up")]
        OnlyAtStartup,
    }
}
