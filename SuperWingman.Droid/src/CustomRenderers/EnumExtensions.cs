/*
 * Maps a cross-platform ReturnKeyTypes value to the Android ImeAction enum by reflection. The
 * value's name is compared with each ImeAction field's Description attribute, or with the field's
 * name when there is no such attribute.
 */
using System;
using System.ComponentModel;
using Android.Views.InputMethods;
using SuperWingman.CustomControls;

namespace SuperWingman.Droid.CustomRenderers
{
    public static class EnumExtensions
    {
        public static ImeAction GetValueFromDescription(this ReturnKeyTypes value)
        {
            Type type = typeof(ImeAction);
            if (!type.IsEnum)
            {
                throw new InvalidOperationException();
            }

            // Fields are checked in declaration order and the first match wins. A value named Done
            // would match the ImeAction field Done, unless that field has a Description that
            // differs from "Done".
            foreach (var field in type.GetFields())
            {
                var attribute = Attribute.GetCustomAttribute(field,
                    typeof(DescriptionAttribute)) as DescriptionAttribute;
                if (attribute != null)
                {
                    if (attribute.Description == value.ToString())
                    {
                        return (ImeAction)field.GetValue(null);
                    }
                }
                else
                {
                    if (field.Name == value.ToString())
                    {
                        return (ImeAction)field.GetValue(null);
                    }
                }
            }

            // Reached when no field matches. Callers in the Editor renderer do not catch this
            // exception.
            throw new NotSupportedException(string.Format("Not supported on Android: {0}", value));
        }
    }
}
