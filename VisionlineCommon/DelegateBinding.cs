/*
 * Provides attributes that label, categorise and name command data properties through the standard
 * ComponentModel attributes they derive from. LabelTypeConverter swaps enum values for their
 * CommandDescription labels. ConvertTo finds the enum field by the value's name and returns its
 * label. ConvertFrom searches the public static fields for an exact label match. Both fall back to
 * EnumConverter when no label applies, so unlabelled members still convert by their names.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DelegateBinding
{
    /// <summary>
    /// Label of an enum value or command data property, shown in editors and property grids.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CommandDescriptionAttribute : DescriptionAttribute
    {
        public CommandDescriptionAttribute(string description) : base(description) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CommandCategoryAttribute : CategoryAttribute
    {
        public CommandCategoryAttribute(string category) : base(category) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CommandDisplayNameAttribute : DisplayNameAttribute
    {
        public CommandDisplayNameAttribute(string displayName) : base(displayName) { }
    }

    /// <summary>
    /// Shows each enum value as its CommandDescription label and reads a label back as its value.
    /// </summary>
    public class LabelTypeConverter : EnumConverter
    {
        /// <summary>
        /// The type given here becomes EnumType, which both conversions read fields from.
        /// </summary>
        public LabelTypeConverter(Type type) : base(type) { }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && EnumType.IsInstanceOfType(value))
            {
                // Enum.GetName gives null for a value with no named member, such as a combination
                // of flags. The empty name then finds no field, so the call falls through to the
                // base converter.
                var field = EnumType.GetField(Enum.GetName(EnumType, value) ?? "");
                var label = field?.GetCustomAttribute<CommandDescriptionAttribute>();
                if (label != null)
                {
                    return label.Description;
                }
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var field = EnumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.GetCustomAttribute<CommandDescriptionAttribute>()?.Description == value as string);
            if (field != null)
            {
                return field.GetValue(null);
            }

            // Text that matches no label goes to EnumConverter, which parses it as a member name.
            return base.ConvertFrom(context, culture, value);
        }
    }
}
