using System;

namespace Fenrivo.WebForms
{
    public static class StringExtension
    {
        /// <summary>
        /// Converts a nullable string to bool
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ToBool(this string value)
            => TryToBool(value, out var _);


        /// <summary>
        /// Converts a nullable string to bool, reporting whether the value was recognized
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool TryToBool(this string value, out bool isValidValue)
        {
            isValidValue = false;
            if (String.IsNullOrEmpty(value)) return false;
            isValidValue = true;
            int intVal;
            if (int.TryParse(value, out intVal))
            {
                if (intVal == 0)
                    return false;
                return true;
            }
            else if (value.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return true;
            else if (value.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;
            bool b;
            if (Boolean.TryParse(value, out b))
                return b;
            isValidValue = false;
            return false;
        }
    }
}
