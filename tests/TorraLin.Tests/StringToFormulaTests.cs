/*
 * Runs StringToFormula.Eval on sample formulas. Valid text must give the expected value, for
 * example "2+3*4-6/3" is 2+12-2 = 12. Text the parser cannot read must throw FormatException.
 */
using System;
using TorraLin.Helper;
using Xunit;

namespace TorraLin.Tests
{
    public class StringToFormulaTests
    {
        [Theory]
        [InlineData("(5+10+15)*100", 3000)]
        [InlineData("2+3*4-6/3", 12)]
        [InlineData("-(2.5*4)+ -1", -11)]
        public void EvaluatesWithPrecedenceParenthesesAndUnaryMinus(string formula, double expected)
        {
            // The results are compared to 9 decimal places, which allows for floating-point
            // rounding.
            Assert.Equal(expected, new StringToFormula().Eval(formula), 9);
        }

        [Theory]
        [InlineData("(abc*2)")]
        [InlineData("(1+2")]
        [InlineData("3 4")]
        public void TextItCannotReadThrows(string formula)
        {
            Assert.Throws<FormatException>(() => new StringToFormula().Eval(formula));
        }
    }
}
