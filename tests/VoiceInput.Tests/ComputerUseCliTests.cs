using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

/// <summary>
/// Only arguments that are refused: each returns before the first Win32 call, which cannot run
/// here.
/// </summary>
public sealed class ComputerUseCliTests
{
    [Theory]
    [InlineData]
    [InlineData("scroll", "1")]
    [InlineData("screenshot")]
    [InlineData("click", "ten", "20")]
    [InlineData("type")]
    [InlineData("key", "tab")]
    public void RefusedArgumentsPrintUsageAndExitWithTwo(params string[] args)
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(2, ComputerUseCli.Run(args));
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.StartsWith("usage: Peltevel computer-use", error.ToString());
    }
}
