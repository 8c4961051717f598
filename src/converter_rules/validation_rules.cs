/*
 * Validates text typed into WPF bindings as 16-bit signed, 32-bit unsigned, 32-bit signed, float
 * or double numbers. Every Validate turns the bound value into a string and rejects empty text. It
 * then tries the type's TryParse and returns either a failed ValidationResult carrying a Russian
 * message for the UI, or success with no message. The MinMax variants parse their bounds once in
 * the constructor and then compare each parsed value against them, so a rule instance stays fixed
 * to the limits it was built with.
 */
using System;

namespace converter_rules
{
    /// <summary>
    /// Accepts any whole number that fits Int16, -32768 to 32767; for example "40000" and "12a"
    /// both fail with the same message.
    /// </summary>
    public class SWordValidationRule : System.Windows.Controls.ValidationRule
    {
        public SWordValidationRule() { }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();
            // Empty text gets its own prompt message before parsing is tried.
            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            Int16 val = 0;
            // Parsing uses the current culture and the default integer style, not the cultureInfo
            // argument; surrounding spaces and a leading sign are allowed.
            if (!Int16.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }

    /// <summary>
    /// Like SWordValidationRule, but also enforces inclusive limits that are given as strings.
    /// </summary>
    public class SWordValidationRuleMinMax : System.Windows.Controls.ValidationRule
    {
        /// <summary>
        /// Inclusive lower bound; it is Int16.MinValue when the constructor's text fails to parse,
        /// which removes the lower limit.
        /// </summary>
        private Int16 vmin;
        private Int16 vmax;

        /// <summary>
        /// An unparsable bound, such as null or "abc", falls back to the type's extreme, so min
        /// "abc" with max "100" accepts -32768 through 100.
        /// </summary>
        public SWordValidationRuleMinMax(string min, string max)
        {
            if (!Int16.TryParse(min, out vmin))
                vmin = Int16.MinValue;

            if (!Int16.TryParse(max, out vmax))
                vmax = Int16.MaxValue;
        }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();

            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            Int16 val = 0;
            // Unlike SWordValidationRule, an out-of-range number like "40000" gets the
            // invalid-characters message, because Int16.TryParse fails before any bound check
            // runs.
            if (!Int16.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы");
            }

            // With min 0 and max 100, "150" fails with the max message quoting 100, while "0" and
            // "100" pass.
            if (val < vmin)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение меньше допустимого (min = " + Convert.ToString(vmin) + ")");
            }
            else if (val > vmax)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение больше допустимого (max = " + Convert.ToString(vmax) + ")");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }


    /// <summary>
    /// Accepts any whole number that fits UInt32, 0 to 4294967295; a negative value such as "-1"
    /// fails to parse.
    /// </summary>
    public class DWordValidationRule : System.Windows.Controls.ValidationRule
    {
        public DWordValidationRule() { }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();
            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            UInt32 val = 0;
            if (!UInt32.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }

    public class DWordValidationRuleMinMax : System.Windows.Controls.ValidationRule
    {
        private UInt32 vmin;
        private UInt32 vmax;

        public DWordValidationRuleMinMax(string min, string max)
        {
            // UInt32.MinValue is 0, the smallest parsable value, so this fallback imposes no lower
            // limit at all.
            if (!UInt32.TryParse(min, out vmin))
                vmin = UInt32.MinValue;

            if (!UInt32.TryParse(max, out vmax))
                vmax = UInt32.MaxValue;
        }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();

            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            UInt32 val = 0;
            // Negative input fails here, before the bound checks; a min given as "-5" would
            // already have fallen back to 0.
            if (!UInt32.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы");
            }

            // The else-if reports at most one bound; if min exceeds max, say 20 and 10, then 15
            // reports min while 20 and 25 report max, so nothing passes.
            if (val < vmin)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение меньше допустимого (min = " + Convert.ToString(vmin) + ")");
            }
            else if (val > vmax)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение больше допустимого (max = " + Convert.ToString(vmax) + ")");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }


    /// <summary>
    /// Accepts any whole number that fits Int32, -2147483648 to 2147483647.
    /// </summary>
    public class SDWordValidationRule : System.Windows.Controls.ValidationRule
    {
        public SDWordValidationRule() { }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();
            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            Int32 val = 0;
            if (!Int32.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }

    public class SDWordValidationRuleMinMax : System.Windows.Controls.ValidationRule
    {
        private Int32 vmin;
        private Int32 vmax;

        public SDWordValidationRuleMinMax(string min, string max)
        {
            // Fallbacks are Int32.MinValue and Int32.MaxValue, so an unparsable bound leaves that
            // side open.
            if (!Int32.TryParse(min, out vmin))
                vmin = Int32.MinValue;

            if (!Int32.TryParse(max, out vmax))
                vmax = Int32.MaxValue;
        }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();

            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            Int32 val = 0;
            // Any Int32 text passes here; only the bound checks below can still reject it.
            if (!Int32.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы");
            }

            if (val < vmin)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение меньше допустимого (min = " + Convert.ToString(vmin) + ")");
            }
            else if (val > vmax)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение больше допустимого (max = " + Convert.ToString(vmax) + ")");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }


    /// <summary>
    /// Accepts any text that float.TryParse takes in the current culture; with the default float
    /// style this includes exponents such as "1e3" and the culture's NaN and infinity symbols.
    /// </summary>
    public class FloatValidationRule : System.Windows.Controls.ValidationRule
    {
        public FloatValidationRule() { }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();
            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            float val = 0;
            if (!float.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }

    public class FloatValidationRuleMinMax : System.Windows.Controls.ValidationRule
    {
        private float vmin;
        private float vmax;

        public FloatValidationRuleMinMax(string min, string max)
        {
            // NaN when the bound text fails to parse; every comparison with NaN is false, so that
            // side imposes no limit, whereas the integer rules fall back to the type's extremes.
            if (!float.TryParse(min, out vmin))
                vmin = float.NaN;

            if (!float.TryParse(max, out vmax))
                vmax = float.NaN;
        }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();

            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            float val = 0;
            if (!float.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы");
            }

            // A parsed NaN value also passes both checks, because val < vmin and val > vmax are
            // both false for NaN.
            if (val < vmin)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение меньше допустимого (min = " + Convert.ToString(vmin) + ")");
            }
            else if (val > vmax)
            {
                return new System.Windows.Controls.ValidationResult(false, "Введеное значение больше допустимого (max = " + Convert.ToString(vmax) + ")");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }


    /// <summary>
    /// Same checks as FloatValidationRule, but parsed with double precision.
    /// </summary>
    public class DoubleValidationRule : System.Windows.Controls.ValidationRule
    {
        public DoubleValidationRule() { }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string s = value.ToString();
            if (String.IsNullOrEmpty(s))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введите значение");
            }

            double val = 0;
            if (!double.TryParse(s, out val))
            {
                return new System.Windows.Controls.ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }
}
