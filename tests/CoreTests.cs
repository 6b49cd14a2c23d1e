/*
 * Tests PocketCalc's core on its own. Expr.Eval gives null and the value on success, or one of its
 * error constants. Calculator is fed one character per key, with '=' as Enter and '\b' as
 * Backspace, and its Shown, Top and Error are checked.
 */
using PocketCalc;
using Xunit;

public class ExprTests
{
    static double Value(string s)
    {
        Assert.Null(Expr.Eval(s, out double v));
        return v;
    }

    /// <summary>
    /// With precedence, 2+3*4-8/2 is 2+12-4 = 10. Strict left to right it would be ((5*4)-8)/2 = 6.
    /// </summary>
    [Fact] public void MultiplyAndDivideBindBeforeAddAndSubtract() { Assert.Equal(10, Value("2+3*4-8/2")); }

    [Fact] public void RunOfSignsFoldsIntoOne() { Assert.Equal(5, Value("--5")); Assert.Equal(-10, Value("5*-2")); }

    [Fact] public void ExponentReadsAsOneNumber() { Assert.Equal(2E20, Value("1E+20*2")); }

    [Fact]
    public void ErrorsAreReturned()
    {
        Assert.Equal(Expr.DivideByZero, Expr.Eval("5/0", out _));
        Assert.Equal(0, Value("0/5"));
        Assert.Equal(Expr.Invalid, Expr.Eval("5**2", out _));
        Assert.Equal(Expr.Invalid, Expr.Eval("5x2", out _));
        // 1E308*10 is beyond the largest double, about 1.8E308, so Eval reports TooBig.
        Assert.Equal(Expr.TooBig, Expr.Eval("1E308*10", out _));
    }

    /// <summary>
    /// 0.1+0.2 is 0.30000000000000004 in double. Fifteen significant digits give 0.3, and negative
    /// zero prints as "0".
    /// </summary>
    [Fact] public void FormatKeepsFifteenDigits() { Assert.Equal("0.3", Expr.Format(0.1 + 0.2)); Assert.Equal("0", Expr.Format(-0.0)); }
}

public class CalculatorTests
{
    // Presses each character; '=' is Enter.
    static Calculator Keys(string keys)
    {
        Calculator c = new Calculator();
        foreach (char k in keys) c.Press(k);
        return c;
    }

    [Fact] public void SecondOperatorReplacesFirst() { Assert.Equal("5*", Keys("5+*").Shown); }

    [Fact]
    public void MinusAfterMultiplyOrDivideIsKept()
    {
        Assert.Equal("-12", Keys("6*-2=").Shown);
        Assert.Equal("6+", Keys("6*-+").Shown);
    }

    [Fact] public void OnlyMinusStartsAnEntry() { Assert.Equal("", Keys("*").Shown); Assert.Equal("-", Keys("-").Shown); }

    [Fact]
    public void PointOncePerNumber()
    {
        Assert.Equal("3+0.", Keys("3+.").Shown);
        // A second '.' in 1.2 is dropped, and ',' is taken as the point.
        Assert.Equal("1.2+3.", Keys("1.2.+3,").Shown);
    }

    [Fact]
    public void BackspaceRemovesLastCharThenAnswer()
    {
        Assert.Equal("1", Keys("12\b").Shown);
        Calculator c = Keys("2+3=\b");
        Assert.Equal("", c.Shown);
        Assert.Equal("", c.Top);
    }

    [Fact]
    public void EnterCarriesAnswerUntilNewNumber()
    {
        Calculator c = Keys("2+3=*4=");
        Assert.Equal("5*4 =", c.Top);
        Assert.Equal("20", c.Shown);
        Assert.Equal("7", Keys("2+3=7").Shown);
        Assert.Equal("5", Keys("5+=").Shown);
        // 1/3*3 gives exactly 1 because the answer is not cut to its shown digits first.
        Assert.Equal("1", Keys("1/3=*3=").Shown);   // the answer goes in at full precision
    }

    [Fact]
    public void ErrorShowsUntilNextKeyAndKeepsEntry()
    {
        Calculator c = Keys("5/0=");
        Assert.Equal(Expr.DivideByZero, c.Top);
        Assert.Equal("5/0", c.Shown);
        c.Press('\b');
        Assert.Null(c.Error);
        Assert.Equal("5/", c.Shown);
    }

    [Fact]
    public void ClearDropsEverything()
    {
        Calculator c = Keys("2+3=4");
        c.Clear();
        Assert.Equal("", c.Top);
        Assert.Equal("", c.Shown);
    }
}
