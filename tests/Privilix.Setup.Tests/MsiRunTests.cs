/*
 * Checks that MsiRun.Friendly turns an installer action line into a short display label, giving an
 * empty label when the action has no text.
 */
using Xunit;

namespace Privilix.Setup.Tests;

public class MsiRunTests
{
    [Theory]
    [InlineData("Action 12:34:56: InstallFiles. Copying new files", "Copying files")]
    [InlineData("RemoveExistingProducts", "Replacing the previous version")]
    [InlineData("Action 12:34:56: CustomTidy. clearing old settings.", "Clearing old settings")]
    [InlineData("Action 12:34:56: CustomTidy.", "")]
    public void Friendly_names_the_step(string actionStart, string expected)
        => Assert.Equal(expected, MsiRun.Friendly(actionStart));
}
