/*
 * Checks the Formula display kind. Build evaluates the expression with an NCalc engine against an
 * empty car, with a blink threshold of 40, and the result fills the three digits.
 */
using GameReaderCommon;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;
using SimHubSPID;
using Xunit;

public class FormulaTests
{
    private static byte[] Build(string formula, SpidBlinkMode blink = SpidBlinkMode.Off) =>
        SpidFrameBuilder.Build(new StatusDataBase(), new SpidDeviceSettings
        {
            DisplayData = SpidDisplayData.Formula,
            Formula = new ExpressionValue { Expression = formula },
            BlinkMode = blink,
            BlinkThreshold = 40,
        }, new NCalcEngineBase());

    [Fact]
    public void FormulaResultIsShown()
    {
        Assert.Equal(FrameTests.Digits("123"), Build("100 + 23"));
    }

    [Theory]
    [InlineData("2.6 * 2", " 5")]
    [InlineData("5 > 3", " 1")]
    [InlineData("'42'", "42")]
    [InlineData("'n'", " n")]
    public void ResultKinds(string formula, string shown)
    {
        // The test prefixes one blank. 5.2 shows as 5, true as 1, the string '42' as 42, and 'n'
        // as the gear letter.
        Assert.Equal(FrameTests.Digits(" " + shown), Build(formula));
    }

    [Fact]
    public void ResultDrivesTheBlink()
    {
        // 42 exceeds the threshold of 40, so the blink byte is 2, Normal's code.
        Assert.Equal(FrameTests.Digits(" 42", 0, 2), Build("'42'", SpidBlinkMode.Normal));
    }

    [Theory]
    [InlineData("")]
    [InlineData("unknown + 1")]
    [InlineData("(1 +")]
    public void EmptyOrFailingFormulaLeavesDigitsBlank(string formula)
    {
        Assert.Equal(FrameTests.Digits("   "), Build(formula));
    }
}
