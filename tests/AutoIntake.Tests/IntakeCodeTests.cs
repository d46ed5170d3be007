using System.Security.Cryptography;
using AutoIntake.Crypto;
using AutoIntake.Stubs;

namespace AutoIntake.Tests;

public class IntakeCodeTests
{
    [Theory]
    [InlineData(" d3mq7-t8vxc 4pwnz-r6kha-92jfb ", "D3MQ7T8VXC4PWNZR6KHA92JFB")]
    [InlineData("IL0O0-T8VXC-4PWNZ-R6KHA-92JFB", "11000T8VXC4PWNZR6KHA92JFB")]
    [InlineData("U3MQ7-T8VXC-4PWNZ-R6KHA-92JFB", null)]
    [InlineData("D3MQ7-T8VXC-4PWNZ-R6KHA-92JF", null)]
    [InlineData("D3MQ7-T8VXC-4PWNZ-R6KHA-92JFBB", null)]
    public void Normalize_folds_and_refuses(string typed, string? expected)
        => Assert.Equal(expected, IntakeCode.Normalize(typed));

    [Fact]
    public void Format_groups_in_fives()
        => Assert.Equal("D3MQ7-T8VXC-4PWNZ-R6KHA-92JFB", IntakeCode.Format("D3MQ7T8VXC4PWNZR6KHA92JFB"));

    [Fact]
    public void Decrypt_opens_only_an_unaltered_envelope_with_its_own_code()
    {
        const string code = "D3MQ7T8VXC4PWNZR6KHA92JFB";
        var blob = IntakeApi.Seal(code, "{}"u8.ToArray());
        Assert.Equal("{}"u8.ToArray(), IntakeCode.Decrypt(code, blob));

        Assert.ThrowsAny<CryptographicException>(() => IntakeCode.Decrypt("E5XPRNW4TC8ZKQM3HVDA7GJ2B", blob));
        var altered = blob.ToArray();
        altered[40] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => IntakeCode.Decrypt(code, altered));
        Assert.ThrowsAny<CryptographicException>(() => IntakeCode.Decrypt(code, blob[..47]));
    }
}
