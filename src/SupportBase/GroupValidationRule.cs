/*
 * Checks text input as a whole number from 1 through 16 inclusive. It returns a failed result with
 * a message when the input is empty, cannot be parsed as an int, or is out of range.
 */
using System;
using System.Windows.Controls;

namespace SupportBase 
{ 
    public class GroupValidationRule : ValidationRule 
    { 
        public GroupValidationRule() 
        { } 
  
        public override ValidationResult Validate(Object value, System.Globalization.CultureInfo cultureInfo) 
        {
            string str_value = value.ToString();
            if (string.IsNullOrEmpty(str_value))
            {
                return new ValidationResult(false, "Введите значение");
            }
            int int_value = 0;

            if (!int.TryParse(str_value, out int_value))
            {
                return new ValidationResult(false, "Введены недопустимые символы или слишком большое значение");
            }
            
            // Both ends are allowed, so "1" and "16" pass while "0" and "17" fail; "99999999999"
            // already fails at TryParse because it overflows int.
            if ((int_value < 1) || (int_value > 16))
            {
                return new ValidationResult(false, "Пожалуйста, введите значение в диапазоне: от 1 до 16");
            }
            return ValidationResult.ValidResult;
        }
    } 
}
