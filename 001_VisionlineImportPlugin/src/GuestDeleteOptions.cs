using System.ComponentModel;
using App;

namespace VisionlineImportPlugin
{
    [TypeConverter(typeof(EnumLabelConverter))]
    public enum GuestDeleteOptions
    {
        /// <summary>
        /// Values are implicitly 0, 1, 2, so reordering members changes their numbers.
        /// </summary>
        [ChoiceLabel("Always Delete")]
        AlwaysDelete,

        [ChoiceLabel("Never Delete")]
        NeverDelete,

        [ChoiceLabel("Only Delete At Start-up")]
        OnlyAtStartup,
    }
}
