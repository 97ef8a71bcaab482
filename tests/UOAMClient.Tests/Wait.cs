using Xunit;

namespace UOAMClient.Tests;

internal static class Wait
{
    /// <summary>
    /// Polls for up to five seconds, then asserts the condition.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
