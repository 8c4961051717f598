/*
 * Provides WPF binding converters for numeric text. IntConverter parses the bound value into an
 * int for the target, and on the way back parses the edited string into the numeric type named by
 * the converter parameter. Int2HexConverter turns a number and two flag values into a "0x"
 * hexadecimal string. When parsing fails or no case applies, they return
 * DependencyProperty.UnsetValue, so the binding gets no value.
 */
using System; 
using System.Windows; 
using System.Windows.Data; 

namespace SupportBase 
{ 
    [ValueConversion(typeof(int), typeof(object))] 
    public class IntConverter : IValueConverter 
    {
        /// <summary>
        /// These are the ConverterParameter strings that ConvertBack recognizes, and they are
        /// matched exactly and case-sensitively.
        /// </summary>
        const string bits_byte = "bits in byte";
        const string bits_word = "bits in word";
        const string us_byte = "usbyte";
        const string s_byte = "sbyte";
        const string us_word = "usword";
        const string s_word = "sword";
        const string us_dword = "usdword";
        const string s_dword = "sdword";
        const string s_float = "float";


        /// <summary>
        /// ToString is called on the value, so it must not be null; "42" yields 42, while "4.2" or
        /// "abc" yield UnsetValue.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        { 
            int _value = 0; 
            if ((value.ToString() != "") && (Int32.TryParse(value.ToString(), out _value))) 
            { 
                return _value; 
            } 
            return DependencyProperty.UnsetValue; 
        } 
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            string type = parameter as string;
            string _value = value.ToString();

            // A parameter that is not a string becomes null through 'as' and goes to default. Each
            // case parses into its own type, so "200" under "sbyte" fails and falls through to the
            // final UnsetValue.
            switch (type)
            {
                case bits_byte:
                    byte _bits_value;
                    if (Byte.TryParse(_value, out _bits_value)) return _bits_value;
                    else break;
                   
                case bits_word:
                    int _word_value;
                    if (Int32.TryParse(_value, out _word_value)) return _word_value;
                    break;
                   
                case us_byte:
                    byte _ub_value;
                    if (Byte.TryParse(_value, out _ub_value)) return _ub_value;
                    break;
                   
                case s_byte:
                    sbyte _sb_value;
                    if (SByte.TryParse(_value, out _sb_value)) return _sb_value;
                    break;
                   
                case us_word:
                    ushort _uw_value;
                    if (UInt16.TryParse(_value, out _uw_value)) return _uw_value;
                    break;
                  
                case s_word:
                    short _sw_value;
                    if (Int16.TryParse(_value, out _sw_value)) return _sw_value;
                    break;
                   
                case us_dword:
                    uint _ud_value;
                    if (UInt32.TryParse(_value, out _ud_value)) return _ud_value;
                    break;
                   
                case s_dword:
                    int _sd_value;
                    if (Int32.TryParse(_value, out _sd_value)) return _sd_value;
                    break;
                   
                case s_float:
                    return DependencyProperty.UnsetValue;

                default:
                    return DependencyProperty.UnsetValue;
            }
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Expects at least three values: the number at index 0 and flags at indexes 1 and 2, each
    /// compared with "True", which is the text a bool's ToString produces.
    /// </summary>
    public class Int2HexConverter : IMultiValueConverter 
    { 
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        { 
            int _value = 0; 
            if((value[0].ToString() != "") && (Int32.TryParse(value[0].ToString(), out _value))) 
            {
                // A true index 1 gives four hex digits whatever index 2 holds. With index 1 false,
                // two digits are used only if index 2 is true, and otherwise the result is
                // UnsetValue. For 255, flags (false, true) give "0xFF" and (true, false) give
                // "0x00FF".
                if (value[2].ToString() == "True")
                {
                    if (value[1].ToString() == "True") return "0x" + _value.ToString("X4");
                    else return "0x" + _value.ToString("X2");
                }
                else if (value[1].ToString() == "True") return "0x" + _value.ToString("X4");
            }

            return DependencyProperty.UnsetValue; 
        } 
        /// <summary>
        /// Returns a single UnsetValue, so no source values are updated from the target.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture) 
        { 
            return new object[] { DependencyProperty.UnsetValue }; 
        } 
    }
}
