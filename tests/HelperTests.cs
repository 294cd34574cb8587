/*
 * Runs the helper binary as a child process and checks its exit code, stdout and stderr as one
 * tuple. Run feeds an optional stdin line and collects all three streams. Enroll and AssertFails
 * build on Run, and the tests combine them into enroll, unlock, verify and delete sequences
 * against the key files left in the test's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built helper as its caller does: its own process, the command in its arguments and
/// the secret on stdin. Each test gets a fresh XDG_DATA_HOME, so the stand-in's keys never meet.
/// </summary>
public class HelperTests : IDisposable
{
    private const string Secret = "MDFmAfQ0Akq1YB=="; // 10 bytes
    private const string Failure = "EX_INVALIDOPERATIONEXCEPTION";
    private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Recursive, so the key files the helper left in the folder go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(dataHome, true);

    private (int Code, string Out, string Err) Run(string stdin, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WindowsHelloHelper"), args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_DATA_HOME"] = dataHome;
        using (var process = Process.Start(start))
        {
            if (stdin != null) process.StandardInput.WriteLine(stdin);
            // Closing stdin gives the helper end-of-file, so a read of the secret ends even when
            // nothing was written.
            process.StandardInput.Close();
            // Stderr drains in the background while stdout is read, so a full stderr pipe cannot
            // stall the child while the test waits on stdout.
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }
    }

    private string Enroll(string name)
    {
        var result = Run(Secret, "enroll", name);
        Assert.Equal((0, ""), (result.Code, result.Err));
        return result.Out;
    }

    private void AssertFails(string code, (int Code, string Out, string Err) result)
    {
        // A failure must exit 1, print nothing on stdout and put exactly the given code on stderr.
        Assert.Equal((1, "", code), result);
    }

    [Fact]
    public void SupportedPrintsTrue()
    {
        Assert.Equal((0, "true", ""), Run(null, "supported"));
    }

    [Fact]
    public void EnrollThenUnlockGivesTheSecretBack()
    {
        var blob = Enroll("k1");
        // The 10-byte secret must come back as an 80-byte blob.
        Assert.Equal(80, Convert.FromBase64String(blob).Length);
        Assert.Equal((0, Secret, ""), Run(null, "unlock", "k1", blob));
    }

    [Fact]
    public void VerifyOfAnEnrolledKeyExitsZero()
    {
        Enroll("k1");
        Assert.Equal((0, "", ""), Run(null, "verify", "k1"));
    }

    [Fact]
    public void DeletePrintsOkAndTheKeyNoLongerOpens()
    {
        Enroll("k1");
        Assert.Equal((0, "ok", ""), Run(null, "delete", "k1"));
        AssertFails(Failure, Run(null, "verify", "k1"));
    }

    [Theory]
    [InlineData("BAD_ARGS")]
    [InlineData("BAD_ARGS", "enroll")]
    [InlineData("BAD_ARGS", "unlock", "k1")]
    [InlineData("BAD_ARGS", "verify")]
    [InlineData("BAD_ARGS", "delete")]
    [InlineData("BAD_COMMAND", "lock", "k1")]
    public void MissingArgumentsAndUnknownCommandsAreRefused(string code, params string[] args)
    {
        AssertFails(code, Run(null, args));
    }

    public static IEnumerable<object[]> BadSecrets => new[]
    {
        new object[] { "", Failure },
        new object[] { Convert.ToBase64String(new byte[16385]), Failure },
        new object[] { "not base64!", "EX_FORMATEXCEPTION" },
    };

    [Theory]
    [MemberData(nameof(BadSecrets))]
    public void EnrollRefusesABadSecretBeforeMakingTheKey(string line, string code)
    {
        AssertFails(code, Run(line, "enroll", "k1"));
        // Verify still failing shows that no key file was written under the name.
        AssertFails(Failure, Run(null, "verify", "k1"));
    }

    [Fact]
    public void UnlockRefusesAnAlteredShortOrStaleBlob()
    {
        var bytes = Convert.FromBase64String(Enroll("k1"));
        var altered = (byte[])bytes.Clone();
        // Flips the lowest bit of one byte in the middle of the 80-byte blob.
        altered[40] ^= 1;
        AssertFails(Failure, Run(null, "unlock", "k1", Convert.ToBase64String(altered)));
        AssertFails(Failure, Run(null, "unlock", "k1", Convert.ToBase64String(bytes[..79])));
        // Enrolling again overwrites the key file for the name, so the first blob no longer
        // unlocks.
        Enroll("k1");
        AssertFails(Failure, Run(null, "unlock", "k1", Convert.ToBase64String(bytes)));
    }

    [Fact]
    public void AKeyNeverMadeDoesNotOpenButDeletesFine()
    {
        AssertFails(Failure, Run(null, "unlock", "nokey", Enroll("k1")));
        AssertFails(Failure, Run(null, "verify", "nokey"));
        // File.Delete does not throw for a missing file, so deleting an unknown name still prints
        // ok.
        Assert.Equal((0, "ok", ""), Run(null, "delete", "nokey"));
    }
}
