/*
 * Turns enum values into display text by reading the nested DisplayAttribute from the value's
 * field, and falls back to the value's own name. GetAllValuesAndDescriptions lists every value of
 * an enum type as a Value and Description pair that a view can bind to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AstroPhotoCapture.View.Converter
{
    /**
     * Helper class to convert an enum value into its description text.
     */
    static class EnumExtension
    {
        public static string GetDescriptionFromEnumValue(this Enum value)
        {
            DisplayAttribute attribute = (DisplayAttribute)value.GetType()
                .GetField(value.ToString())
                .GetCustomAttributes(typeof(DisplayAttribute), false)
                .SingleOrDefault();
            // Unlike Description, this method returns the raw member name unchanged when no
            // attribute is present.
            return attribute == null ? value.ToString() : attribute.Description;
        }

        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        public static string Description(this Enum value)
        {
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DisplayAttribute), false);
            if (attributes.Any())
                return (attributes.First() as DisplayAttribute).Description;
            // Without an attribute the name is made readable: DARK_FRAME becomes "Dark Frame"
            // under the current culture's title casing.
            TextInfo ti = CultureInfo.CurrentCulture.TextInfo;

            // Fallback with the enum part of the displayname
            return ti.ToTitleCase(ti.ToLower(value.ToString().Replace("_", " ")));
        }

        public static IEnumerable<DisplayAttribute> GetAllValuesAndDescriptions(Type t)
        {
            if (!t.IsEnum)
                throw new ArgumentException("t must be an enum type");

            // DisplayAttribute is used here only as a holder for the pair; ToList computes all
            // descriptions right away.
            return Enum.GetValues(t).Cast<Enum>().Select((e) => new DisplayAttribute() { Value = e, Description = Description(e) }).ToList();
        }

        public class DisplayAttribute : Attribute
        {
            public string Description { get; set; }
            public Enum Value { get; set; }
        }
    }
}
