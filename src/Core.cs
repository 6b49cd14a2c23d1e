/*
 * Turns keypad presses into sums: Calculator keeps the typed text and the last answer, and on
 * Enter joins them into one string that Expr.Eval parses and evaluates. Eval reports failure by
 * returning one of its three message constants rather than throwing, and Calculator keeps that
 * message in Error for the display. The answer goes to Eval at full round-trip precision but is
 * shown through Format, rounded to 15 significant digits.
 */
using System;
using System.Globalization;

namespace PocketCalc
{
    // Evaluates the running string, left to right, with multiplication and
    // division binding before addition and subtraction.
    public static class Expr
    {
        public const string DivideByZero = "Cannot divide by zero";
        public const string Invalid = "Invalid expression";
        public const string TooBig = "Result too large";

        // Everything since the last + or - is multiplied or divided into a pending
        // factor, and a + or - settles that factor into the sum. An error is
        // returned, not thrown.
        public static string Eval(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s)) return Invalid;

            double sum = 0, pending = 1;
            char pAdd = '+', pMul = '*';
            for (int i = 0; ;)
            {
                bool neg = false;
                // A run of signs folds into one: "--5" flips twice and reads as 5, and in "5*-2"
                // the term is -2.
                for (; i < s.Length && (s[i] == '+' || s[i] == '-'); i++) if (s[i] == '-') neg = !neg;

                int start = i;
                for (; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                // The exponent is consumed so that a carried answer written as 1E+20 reads as one
                // number, instead of the E being met as an unknown operator.
                if (i < s.Length && (s[i] == 'E' || s[i] == 'e'))
                {
                    i++;
                    if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                    for (; i < s.Length && char.IsDigit(s[i]); i++) { }
                }
                double term;
                // An empty span, as in "5+" or "5**2", fails the parse and gives Invalid.
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out term))
                    return Invalid;
                if (neg) term = -term;

                if (pMul == '*') pending *= term;
                else
                {
                    // Only the divisor is checked, so 0/5 is fine and 5/0 is refused.
                    if (term == 0) return DivideByZero;
                    pending /= term;
                }

                if (i == s.Length) break;
                char o = s[i++];
                if (o == '*' || o == '/') { pMul = o; continue; }
                if (o != '+' && o != '-') return Invalid;
                // Worked: "2+3*4" settles 2 into sum at the +, then pending becomes 3 and 3*4 =
                // 12.
                sum += pAdd == '+' ? pending : -pending;
                pAdd = o;
                pending = 1;
                pMul = '*';
            }
            // The last factor is settled here: 2 + 12 = 14; for "8/2-1" it is 4 - 1 = 3.
            value = sum + (pAdd == '+' ? pending : -pending);
            // On TooBig, value still holds the NaN or infinite result, such as 1E308*10.
            return double.IsNaN(value) || double.IsInfinity(value) ? TooBig : null;
        }

        public static string Format(double v)
        {
            // G15 keeps at most 15 significant digits, so 0.1+0.2 shows as 0.3 rather than with
            // its binary tail.
            return v == 0 ? "0" : v.ToString("G15", CultureInfo.InvariantCulture);
        }
    }

    // The keypad. Two strings: what is being typed, and what was already decided.
    // Keys edit the first; only Enter or = hands the sum over.
    public class Calculator
    {
        private const int MaxLength = 60;

        // The result of the last Enter. It is shown in front of what is typed and
        // carried into the next sum; starting a new number drops it.
        private double? answer;
        private string typed = "", last = "";

        // Why the last Enter was refused. Top shows it until the next key. The
        // pending answer is left alone, so one wrong keystroke does not throw away
        // a calculation.
        public string Error { get; private set; }

        /// <summary>
        /// After 2+3 and Enter, answer is 5; pressing * then gives Shown "5*", and 4 gives "5*4".
        /// </summary>
        public string Shown { get { return (answer.HasValue ? Expr.Format(answer.Value) : "") + typed; } }
        public string Top { get { return Error ?? last; } }

        public void Press(char c)
        {
            // A digit with nothing typed yet drops the previous answer, so it starts a fresh sum.
            if (c >= '0' && c <= '9') { StartNumber(); if (typed.Length < MaxLength) typed += c; return; }
            if (c == '.' || c == ',') { Decimal(); return; }
            if (c == '+' || c == '-' || c == '*' || c == '/') { Operator(c); return; }
            if (c == '=') { Enter(); return; }
            if (c == '\b')
            {
                Error = null;
                if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1);
                else { answer = null; last = ""; }
            }
        }
        private void StartNumber()
        {
            Error = null;
            if (typed.Length == 0) answer = null;
        }
        private void Decimal()
        {
            StartNumber();
            int from = typed.LastIndexOfAny(new[] { '+', '-', '*', '/' }) + 1;   // 0 when there is no operator
            if (typed.IndexOf('.', from) >= 0) return;
            // A point with no digit before it becomes "0.", so "3+" then . reads "3+0.".
            string lead = from == typed.Length ? "0." : ".";
            if (typed.Length + lead.Length <= MaxLength) typed += lead;
        }

        // A second operator replaces the first rather than stacking up. The one
        // exception keeps "6 * -2" working: a minus directly after * or /.
        private void Operator(char c)
        {
            Error = null;
            char lastChar = typed.Length > 0 ? typed[typed.Length - 1] : '\0';
            if (c == '-' && (lastChar == '*' || lastChar == '/'))
            {
                if (typed.Length < MaxLength) typed += c;
                return;
            }
            // Trailing operators are stripped first, so "6*-" then + becomes "6+", and a lone "-"
            // then + leaves typed empty.
            typed = typed.TrimEnd('+', '-', '*', '/');
            if (Shown.Length == 0 && c != '-') return;   // nothing to apply it to; only a leading minus is kept
            if (typed.Length < MaxLength) typed += c;
        }

        public void Enter()
        {
            string s = typed.TrimEnd('+', '-', '*', '/');   // "5+=" is 5, not an error
            if (s.Length == 0) { typed = ""; return; }
            // The answer goes in at round-trip precision, not as displayed, so a rounded readout
            // does not skew the next sum.
            string whole = (answer.HasValue ? answer.Value.ToString("R", CultureInfo.InvariantCulture) : "") + s;
            double v;
            Error = Expr.Eval(whole, out v);
            // On error typed is kept, so the entry can be edited and entered again.
            if (Error != null) return;
            last = (answer.HasValue ? Expr.Format(answer.Value) : "") + s + " =";
            answer = v;
            typed = "";
        }

        public void Clear() { answer = null; typed = last = ""; Error = null; }
    }
}
