/*
 * Binds WinForms combo boxes to enum types: one method fills a box with pairs of integer value and
 * display text, and the others set and read the selection through SelectedValue. The select and
 * read methods rely on the Key and Value layout that BindEnumToComboBox sets up, so a box should
 * be bound first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GalriRo.Helpers
{
    public static class EnumDisplayHelper
    {
        public static void BindEnumToComboBox(Type enumType, ComboBox comboBox, 
                                      int? startValue = null, int? endValue = null, 
                                      IEnumerable<int>? additionalInclusions = null)
        {
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("Provided type must be an enum.", nameof(enumType));
            }

            // Values listed here bypass the range filter; -1 is added unconditionally, so a member
            // with value -1 is kept whatever bounds are given.
            var inclusionSet = new HashSet<int>(additionalInclusions ?? Enumerable.Empty<int>());
            inclusionSet.Add(-1); // Always include -1

            // Bounds are inclusive and a null bound leaves that side open; for example, start 2
            // and end 4 keep members 2, 3 and 4 plus any -1 member.
            var enumValues = Enum.GetValues(enumType)
                .Cast<object>()
                .Where(e => inclusionSet.Contains(Convert.ToInt32(e)) || 
                            ((startValue == null || Convert.ToInt32(e) >= startValue) &&
                             (endValue == null || Convert.ToInt32(e) <= endValue)))
                .Select(e => new 
                {
                    Key = Convert.ToInt32(e),
                    Value = GetEnumDescription(enumType, e)
                })
                .ToList();

            comboBox.DataSource = enumValues;
            comboBox.DisplayMember = "Value";
            comboBox.ValueMember = "Key";
        }

        public static void SelectEnumValue(ComboBox comboBox, Type enumType, object value)
        {
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("Provided type must be an enum.", nameof(enumType));
            }

            // Converted to int so it matches the int Keys stored at binding.
            comboBox.SelectedValue = Convert.ToInt32(value);
        }

        public static object? GetSelectedEnumValue(ComboBox comboBox, Type enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("Provided type must be an enum.", nameof(enumType));
            }

            return Enum.ToObject(enumType, comboBox.SelectedValue!);
        }

        public static string GetEnumDescription(Type enumType, object? value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Falls back to the numeric text for an unnamed value, and otherwise to the member
            // name when no Description attribute is present.
            string enumName = Enum.GetName(enumType, value)!;
            if (enumName == null)
            {
                return value.ToString()!;
            }

            FieldInfo? field = enumType.GetField(enumName);
            if (field == null)
            {
                return enumName;
            }

            DescriptionAttribute? descriptionAttribute = field.GetCustomAttribute<DescriptionAttribute>();
            return descriptionAttribute?.Description ?? enumName;
        }
    }
}
