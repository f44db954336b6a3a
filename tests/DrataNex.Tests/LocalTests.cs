/*
 * Tests texts, error messages, meeting records and local preference files. Each test calls the
 * program's types, compares the results, and removes any file it made. The texts test changes the
 * language setting and puts en back in a finally block, even when an assertion fails.
 */
using System.IO;
using System.Net.Http;
using DrataNex;
using Xunit;

namespace DrataNex.Tests;

public class LocalTests
{
    [Fact]
    public void TextsComeFromTheCurrentLanguageThenEnglishThenTheKey()
    {
        try
        {
            L.Current = "ja";
            Assert.Equal("停止", L.T("stop"));
            Assert.Equal("高速", new Choice("qwen", "$lane_fast").ToString());
            Assert.Equal("English", new Choice("en", "English").ToString());
            L.Current = "fr";
            Assert.Equal("Stop", L.T("stop"));
            Assert.Equal("no_such_key", L.T("no_such_key"));
            Assert.Equal("1.5 points per 30 s", L.T("price_per_unit", "1.5", 30));
            Assert.Equal("Resend in  s", L.T("resend_in"));
        }
        finally { L.Current = "en"; }
    }

    [Fact]
    public void ErrorsShowTheirOwnTextOrTheServerOrNetworkText()
    {
        Assert.Equal("Not enough hero points.", L.Error(new ApiFailure("points_not_enough")));
        Assert.Equal("Server error (teapot).", L.Error(new ApiFailure("teapot")));
        Assert.Equal("Network error: down", L.Error(new HttpRequestException("down")));
        Assert.Equal("other", L.Error(new InvalidOperationException("other")));
    }

    [Fact]
    public void MeetingRecordWritesDialogueUnderItsHeaderAndNoFileWithout()
    {
        // Documents, which Windows always has, is read as "" on Linux until it exists.
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        // A fresh id as the first name makes the file pattern below match only this test's record,
        // whatever else the folder holds.
        var mine = Guid.NewGuid().ToString("N");
        string[] Files() => Directory.Exists(MeetingRecord.Folder) ? Directory.GetFiles(MeetingRecord.Folder, $"* {mine}-ja.txt") : [];
        // Only whitespace and empty text are appended here, and the test expects no file at all
        // for that.
        using (var silent = new MeetingRecord(mine, "ja", "Fast")) silent.Append(" ", "");
        Assert.Empty(Files());
        using (var record = new MeetingRecord(mine, "ja", "Fast")) { record.Append("konnichiwa", "你好"); record.Append("", " "); record.Append("", "再见"); }
        var file = Assert.Single(Files());
        var lines = File.ReadAllLines(file);
        File.Delete(file);
        Assert.Equal($"DrataNex — {mine} ⇄ ja · Fast", lines[0]);
        // lines[3..] drops the header and the two lines after it. Any line starting with '[' then
        // loses everything up to "] " before the comparison.
        Assert.Equal(["Them", "你好", "konnichiwa", "", "Them", "再见", "", ""], lines[3..].Select(x => x.StartsWith('[') ? x[(x.IndexOf("] ") + 2)..] : x));
    }

    [Fact]
    public void LocalStoreRoundTripsAndReadsMissingOrBrokenFilesAsDefault()
    {
        var name = Guid.NewGuid() + ".json";
        LocalStore.Write(name, new Preferences { Email = "a@b.c", Volume = 0.5 });
        // A null read falls to default, (null, 0), which fails the comparison.
        Assert.Equal(("a@b.c", 0.5), LocalStore.Read<Preferences>(name) is { } p ? (p.Email, p.Volume) : default);
        // Unparseable JSON, and after the delete a missing file, must both read as null.
        File.WriteAllText(Path.Combine(LocalStore.Folder, name), "{broken");
        Assert.Null(LocalStore.Read<Preferences>(name));
        File.Delete(Path.Combine(LocalStore.Folder, name));
        Assert.Null(LocalStore.Read<Preferences>(name));
    }
}
