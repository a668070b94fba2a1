/*
 * Evaluates arithmetic text by recursive descent. Eval resets the shared text and position fields.
 * ParseSum handles + and -, ParseProduct handles * and /, and ParseFactor reads signs, parentheses
 * and numbers. Take and SkipSpaces step the position past whitespace and one expected symbol.
 * Because the state lives in fields, one instance must not evaluate two expressions at once.
 */
using System;
using System.Globalization;

namespace TorraLin.Helper
{
    /// <summary>
    /// Evaluates the arithmetic that the Calculate button of a computed field builds from the
    /// field values: decimal numbers, + - * /, parentheses and unary minus, with the usual
    /// precedence. Text it cannot read throws a FormatException.
    /// </summary>
    public class StringToFormula
    {
        string text;
        int position;

        public double Eval(string expression)
        {
            text = expression ?? "";
            position = 0;
            double result = ParseSum();
            SkipSpaces();
            // Anything left over after a full sum is an error rather than being ignored, such as
            // the second number in "2 3".
            if (position < text.Length)
                throw new FormatException("Unexpected '" + text[position] + "' at " + position + " in " + text);
            return result;
        }

        double ParseSum()
        {
            double value = ParseProduct();
            // Operators are applied left to right: "8-2-1" takes 8, subtracts 2, then subtracts 1,
            // giving 5.
            while (true)
            {
                if (Take('+')) value += ParseProduct();
                else if (Take('-')) value -= ParseProduct();
                else return value;
            }
        }

        double ParseProduct()
        {
            double value = ParseFactor();
            // Products bind tighter than sums: in "2+3*4" the 3*4 is reduced to 12 here before
            // ParseSum adds it, giving 14. Division by zero follows double rules and yields
            // infinity or NaN instead of throwing.
            while (true)
            {
                if (Take('*')) value *= ParseFactor();
                else if (Take('/')) value /= ParseFactor();
                else return value;
            }
        }

        double ParseFactor()
        {
            // Unary signs recurse, so "2*-3" gives -6 and "--4" gives 4.
            if (Take('-')) return -ParseFactor();
            if (Take('+')) return ParseFactor();
            if (Take('('))
            {
                double value = ParseSum();
                if (!Take(')'))
                    throw new FormatException("Missing ')' in " + text);
                return value;
            }

            SkipSpaces();
            int start = position;
            while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
                position++;
            // Only digits and dots are scanned, and only a decimal point is allowed. So an empty
            // run (empty text, or a letter) fails here, and so does "1.2.3".
            if (!double.TryParse(text.Substring(start, position - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number))
                throw new FormatException("No number at " + start + " in " + text);
            return number;
        }

        bool Take(char symbol)
        {
            SkipSpaces();
            if (position < text.Length && text[position] == symbol)
            {
                position++;
                return true;
            }
            return false;
        }

        void SkipSpaces()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
        }
    }
}
