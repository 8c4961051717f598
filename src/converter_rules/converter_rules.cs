/*
 * Provides WPF binding converters and validation rules for numeric text fields. StrConverter turns
 * a source value into formatted text. It reads a parameter of the form "type;format", where the
 * type name (such as "usword" or "float") chooses which numeric type the value must parse as, and
 * the format is applied to the result. IntConverter does the reverse for ConvertBack, taking a
 * plain type name and producing a boxed number of that type. BitsByteConverter and
 * BitsWordConverter report whether a single bit is set, which suits one-way checkbox bindings. The
 * ValidationRule classes reject empty, unparsable or out-of-range input with Russian messages, and
 * the MinMax variants take their bounds from constructor strings.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace converter_rules
{
    class converter_rules
    {
        public converter_rules()
        {

        }
    }

    /// <summary>
    /// Parameter format is "type;format". For example, "usword;X4" with value 255 parses 255 as
    /// ushort and returns "00FF". Any failure returns DependencyProperty.UnsetValue, which WPF
    /// treats as "no value produced".
    /// </summary>
    [ValueConversion(typeof(string), typeof(object))]
    public class StrConverter : IValueConverter
    {
        private const string bits_byte = "bits in byte";
        private const string bits_word = "bits in word";
        private const string us_byte = "usbyte";
        private const string s_byte = "sbyte";
        private const string us_word = "usword";
        private const string s_word = "sword";
        private const string us_dword = "usdword";
        private const string s_dword = "sdword";
        private const string s_float = "float";

        /// <summary>
        /// The value is converted with ToString before parsing, so a source that is already numeric
        /// works the same as text. The TryParse overloads used here follow the current culture, not
        /// the culture argument.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = parameter as string;
            string value_str = value.ToString();
            // A parameter without ';' has no format part, so nothing is converted and UnsetValue
            // is returned.
            if (s.Contains(";"))
            {
                string[] divStr = s.Split(';');
                // divStr[0] is matched exactly, including case and spaces. An unknown name reaches
                // default.
                switch (divStr[0])
                {
                    // "bits in byte" is treated the same as "usbyte": the value must fit 0 to 255.
                    case bits_byte:
                        {
                            byte ret_value;
                            if (byte.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    // "bits in word" parses as int, not ushort, so negative numbers and values
                    // above 65535 are accepted and formatted here.
                    case bits_word:
                        {
                            int ret_value;
                            if (int.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case us_byte:
                        {
                            byte ret_value;
                            if (byte.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case s_byte:
                        {
                            sbyte ret_value;
                            // A value such as "200" fails the sbyte range of -128 to 127, breaks
                            // out of the switch and yields UnsetValue.
                            if (sbyte.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case us_word:
                        {
                            ushort ret_value;
                            if (ushort.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case s_word:
                        {
                            short ret_value;
                            if (short.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case us_dword:
                        {
                            uint ret_value;
                            if (uint.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case s_dword:
                        {
                            int ret_value;
                            if (int.TryParse(value_str, out ret_value))
                                return ret_value.ToString(divStr[1]);
                        }
                        break;

                    case s_float:
                        {
                            double ret_value;
                            // The value is parsed as double and then narrowed to float before
                            // formatting. Digits beyond float precision are lost, so the text
                            // shows the float that would actually be stored.
                            if (double.TryParse(value_str, out ret_value))
                                return ((float)ret_value).ToString(divStr[1]);
                        }
                        break;

                    default:
                        return DependencyProperty.UnsetValue;
                }
                // Reached whenever a known type name was given but the value did not parse into
                // that type.
                return DependencyProperty.UnsetValue;
            }
            else
                return DependencyProperty.UnsetValue;

        }

        /// <summary>
        /// Sends the edited text back to the source unchanged. Parsing it back into a number is
        /// left to the binding or to IntConverter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value.ToString();
        }
    }

    /// <summary>
    /// Passes numbers through in both directions as double. Text that does not parse as a double,
    /// for example "abc", yields UnsetValue. On ConvertBack, WPF then leaves the source unchanged.
    /// </summary>
    [ValueConversion(typeof(double), typeof(object))]
    public class DoubleConverter : IValueConverter
    {
        private const string bits_byte = "bits in byte";
        private const string bits_word = "bits in word";
        private const string us_byte = "usbyte";
        private const string s_byte = "sbyte";
        private const string us_word = "usword";
        private const string s_word = "sword";
        private const string us_dword = "usdword";
        private const string s_dword = "sdword";
        private const string s_float = "float";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string value_str = value.ToString();
            double ret_value;
            if (double.TryParse(value_str, out ret_value))
            {
                return ret_value;
            }
            else
                return DependencyProperty.UnsetValue;
                  
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string value_str = value.ToString();
            double ret_value;
            if (double.TryParse(value_str, out ret_value))
            {
                return ret_value;
            }
            else
                return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Converts between text and int in both directions, for example "3" becomes 3. Empty text or
    /// non-integer text yields UnsetValue.
    /// </summary>
    [ValueConversion(typeof(int), typeof(object))]
    public class ComboConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int ret_value = 0;
            // An empty string is rejected before parsing, and it would also fail int.TryParse.
            if (value.ToString() != "")
            {
                if(int.TryParse(value.ToString(), out ret_value))
                return ret_value;
            }
            return DependencyProperty.UnsetValue;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string value_str = value.ToString();
            int ret_value;
            if (int.TryParse(value_str, out ret_value))
            {
                return ret_value;
            }
            else
                return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Convert behaves like ComboConverter. ConvertBack takes a bare type name as the parameter,
    /// without the ";format" part that StrConverter expects, and returns a boxed value of that
    /// type.
    /// </summary>
    [ValueConversion(typeof(int), typeof(object))]
    public class IntConverter : IValueConverter
    {
        private const string bits_byte = "bits in byte";
        private const string bits_word = "bits in word";
        private const string us_byte = "usbyte";
        private const string s_byte = "sbyte";
        private const string us_word = "usword";
        private const string s_word = "sword";
        private const string us_dword = "usdword";
        private const string s_dword = "sdword";
        private const string s_float = "float";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int ret_value = 0;
            if (value.ToString() != "")
            {
                if(int.TryParse(value.ToString(), out ret_value))
                return ret_value;
            }
            return DependencyProperty.UnsetValue;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = parameter as string;
            string value_str = value.ToString();

            // For example, parameter "usword" with text "300" returns ushort 300, while "usbyte"
            // with "300" fails the byte range and yields UnsetValue.
            switch (s)
            {
                case bits_byte:
                    {
                        byte ret_value;
                        if (byte.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case bits_word:
                    {
                        int ret_value;
                        if (int.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case us_byte:
                    {
                        byte ret_value;
                        if (byte.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case s_byte:
                    {
                        sbyte ret_value;
                        if (sbyte.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case us_word:
                    {
                        ushort ret_value;
                        if (ushort.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case s_word:
                    {
                        short ret_value;
                        if (short.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case us_dword:
                    {
                        uint ret_value;
                        if (uint.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                case s_dword:
                    {
                        int ret_value;
                        if (int.TryParse(value_str, out ret_value))
                            return ret_value;
                    }
                    break;

                // "float" is never converted back here, so float fields cannot write to the source
                // through this converter.
                case s_float:
                    {
                        return DependencyProperty.UnsetValue;
                    }
                default:
                    {
                        return DependencyProperty.UnsetValue;
                    }
            }
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// The parameter is a bit index and the value is a byte. For example, value "5" (binary 101)
    /// with parameter "2" tests mask 1&lt;&lt;2 = 4; since 5 &amp; 4 = 4, the result is true. With
    /// parameter "1", 5 &amp; 2 = 0, so the result is false.
    /// </summary>
    [ValueConversion(typeof(bool?), typeof(object))]
    public class BitsByteConverter : IValueConverter
    {
        private const string bits_byte = "bits in byte";
        private const string bits_word = "bits in word";
        private const string us_byte = "usbyte";
        private const string s_byte = "sbyte";
        private const string us_word = "usword";
        private const string s_word = "sword";
        private const string us_dword = "usdword";
        private const string s_dword = "sdword";
        private const string s_float = "float";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            byte value_by;
            // int.Parse throws if the parameter is not an integer, so every binding using this
            // converter must pass a numeric bit index.
            int mask = int.Parse(parameter.ToString());

            if (value.ToString() != "")
            {
                if (byte.TryParse(value.ToString(), out value_by))
                {
                    // The shift is done in int, so an index of 8 or more gives a mask above 255.
                    // For example, 1<<8 = 256, and no byte shares a bit with it, so the result is
                    // false.
                    if ((value_by & (1 << mask)) != 0)
                        return true;
                    else
                        return false;
                }
            }
            // Empty or unparsable values read as an unchecked bit rather than UnsetValue.
            return false;

        }

        /// <summary>
        /// Returning UnsetValue makes the binding effectively one-way, because toggling the bound
        /// control never writes back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Same bit test as BitsByteConverter, but the value is parsed as ushort, so indexes 0 to 15
    /// can be true.
    /// </summary>
    [ValueConversion(typeof(bool?), typeof(object))]
    public class BitsWordConverter : IValueConverter
    {
        private const string bits_byte = "bits in byte";
        private const string bits_word = "bits in word";
        private const string us_byte = "usbyte";
        private const string s_byte = "sbyte";
        private const string us_word = "usword";
        private const string s_word = "sword";
        private const string us_dword = "usdword";
        private const string s_dword = "sdword";
        private const string s_float = "float";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ushort value_by;
            int mask = int.Parse(parameter.ToString());

            if (value.ToString() != "")
            {
                if (ushort.TryParse(value.ToString(), out value_by))
                {
                    if ((value_by & (1 << mask)) != 0)
                        return true;
                    else
                        return false;
                }
            }
            return false;

        }
       
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
        
    }

    /// <summary>
    /// Accepts Modbus-style device addresses from 1 to 247.
    /// </summary>
    public class AdressValidationRule : ValidationRule
    {

        public AdressValidationRule()
        {

        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string add_str = value.ToString();
            if (string.IsNullOrEmpty(add_str))
            {
                return new ValidationResult(false, "Введите адрес");
            }

            byte add_temp = 0;

            // byte.TryParse fails both on non-digit text and on values above 255. For example,
            // "300" gets this message, while "248" parses and is rejected by the range check
            // below.
            if (!byte.TryParse(add_str, out add_temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            if (add_temp == 0 || add_temp > 247)
            {
                return new ValidationResult(false,
                    "Пожалуйста, введите адрес в диапазоне: от 1 до 247");
            }

            return new ValidationResult(true, null);

        }

    }

    /// <summary>
    /// Accepts any text that parses as a byte, 0 to 255.
    /// </summary>
    public class ByteValidationRule : ValidationRule
    {

        public ByteValidationRule()
        {

        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            byte temp = 0;

            if (!byte.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new ValidationResult(true, null);

        }

    }

    /// <summary>
    /// Bounds come from strings. If one does not parse as a byte, the full byte limit is used
    /// instead, so ("", "100") gives 0 to 100.
    /// </summary>
    public class ByteValidationRuleMinMax : ValidationRule
    {
        private byte vmin;
        private byte vmax;

        public ByteValidationRuleMinMax(string min, string max)
        {
            if (!byte.TryParse(min, out vmin))
                vmin = 0;

            if (!byte.TryParse(max, out vmax))
                vmax = 255;
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            short temp = 0;

            // Parsing as short instead of byte lets values such as -5 or 300 reach the range
            // checks and get the min/max messages. Text beyond the short range, such as "40000",
            // gets the invalid-characters message instead.
            if (!short.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы");
            }

            if (temp < vmin)
            {
                return new ValidationResult(false, "Введеное значение меньше допустимого (min = " + vmin.ToString() + ")");
            }

            if (temp > vmax)
            {
                return new ValidationResult(false, "Введеное значение больше допустимого (max = " + vmax.ToString() + ")");
            }

            return new ValidationResult(true, null);

        }

    }

    /// <summary>
    /// Accepts any text that parses as an sbyte, -128 to 127.
    /// </summary>
    public class SByteValidationRule : ValidationRule
    {

        public SByteValidationRule()
        {

        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            sbyte temp = 0;

            if (!sbyte.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new ValidationResult(true, null);

        }

    }

    public class SByteValidationRuleMinMax : ValidationRule
    {
        private sbyte vmin;
        private sbyte vmax;

        /// <summary>
        /// As with the byte version, a bound that fails to parse falls back to the full sbyte
        /// limit, -128 or 127.
        /// </summary>
        public SByteValidationRuleMinMax(string min, string max)
        {
            if (!sbyte.TryParse(min, out vmin))
                vmin = -128;

            if (!sbyte.TryParse(max, out vmax))
                vmax = 127;
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            short temp = 0;

            // Parsing as short lets values just outside the sbyte range, such as 200, be reported
            // against min or max rather than as invalid text.
            if (!short.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы");
            }

            if (temp < vmin)
            {
                return new ValidationResult(false, "Введеное значение меньше допустимого (min = " + vmin.ToString() + ")");
            }

            if (temp > vmax)
            {
                return new ValidationResult(false, "Введеное значение больше допустимого (max = " + vmax.ToString() + ")");
            }

            return new ValidationResult(true, null);

        }

    }

    /// <summary>
    /// Accepts any text that parses as a ushort, 0 to 65535.
    /// </summary>
    public class WordValidationRule : ValidationRule
    {

        public WordValidationRule()
        {

        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            ushort temp = 0;

            if (!ushort.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }

            return new ValidationResult(true, null);

        }

    }

    public class WordValidationRuleMinMax : ValidationRule
    {
        private ushort vmin;
        private ushort vmax;

        /// <summary>
        /// A bound that fails to parse falls back to 0 or 65535, the full ushort range.
        /// </summary>
        public WordValidationRuleMinMax(string min, string max)
        {
            if (!ushort.TryParse(min, out vmin))
                vmin = 0;

            if (!ushort.TryParse(max, out vmax))
                vmax = 65535;
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {

            string str = value.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Введите значение");
            }

            int temp = 0;

            // Parsing as int covers the whole ushort range plus negatives, so "-1" is reported as
            // below min and "70000" as above max.
            if (!int.TryParse(str, out temp))
            {
                return new ValidationResult(false, "Введены недопустимые символы");
            }

            if (temp < vmin)
            {
                return new ValidationResult(false, "Введеное значение меньше допустимого (min = " + vmin.ToString() + ")");
            }

            if (temp > vmax)
            {
                return new ValidationResult(false, "Введеное значение больше допустимого (max = " + vmax.ToString() + ")");
            }

            return new ValidationResult(true, null);

        }

    }
}
