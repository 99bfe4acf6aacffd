/*
 * End-to-end tests for the clip command-line tool, which run the built exe as a separate mono
 * process and assert on its exit code, its standard output and the files it leaves behind. ClipIn
 * starts the process in a given folder, feeds it standard input, then reads all output. Clip is
 * the shorthand for the test's own folder with no input. Folder and Names set up and inspect files
 * under that folder. Several tests chain commands in a single run, so clipboard state passes from
 * one command to the next within that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// One X display has one clipboard: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace clip.Tests;

// Each test runs the built clip.exe under mono as a user does, on the display that the test
// command gives (xvfb-run), in a temporary folder, and reads its standard output only.
public class ClipTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output folder to the tool's Debug build, so the tool must
    /// be built before the tests run.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/clip.exe"));

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fresh folder, which
    /// Dispose then deletes with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("clip-test-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    (int Code, string Out) ClipIn(string folder, string input, params string[] args)
    {
        // Standard error is not redirected, so the assertions only see what the tool writes to
        // standard output.
        var start = new ProcessStartInfo("mono")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Exe);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var p = Process.Start(start)!;
        p.StandardInput.Write(input);
        // Closing the input gives the tool end-of-file, so a command that reads standard input to
        // its end returns instead of waiting.
        p.StandardInput.Close();
        // Output is drained before WaitForExit so that a full pipe buffer cannot leave both
        // processes waiting on each other.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    (int Code, string Out) Clip(params string[] args) => ClipIn(dir, "", args);

    /// <summary>
    /// Blank lines are dropped here, so tests that need to see empty lines compare the whole output
    /// instead.
    /// </summary>
    string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    // A folder below the test's own, with the named files in it.
    string Folder(string name, params string[] files)
    {
        // Passing "." yields the test folder itself, and each file's content is its own name.
        string folder = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
        foreach (string file in files)
            File.WriteAllText(Path.Combine(folder, file), file);
        return folder;
    }

    /// <summary>
    /// Sorting makes the comparison independent of the order in which the directory is enumerated.
    /// </summary>
    static string[] Names(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void Help_PrintsTheUsage()
    {
        var (code, output) = Clip("-h");
        Assert.Equal(0, code);
        Assert.StartsWith("Clip v1.11 - A Clipboard tool for the Command Line\n", output);
        Assert.Contains("paste,drop - Executes the current shell action", output);
    }

    [Fact]
    public void UnknownWord_PrintsHelpAndTheOtherCommandsStillRun()
    {
        string[] lines = Lines(Clip("bogus", "put", "hi", "text").Out);
        Assert.Equal("Unknown Option: bogus", lines[0]);
        Assert.Equal("Clip v1.11 - A Clipboard tool for the Command Line", lines[1]);
        // The last line is "hi", which shows that put and text still ran after the help text for
        // the unknown word.
        Assert.Equal("hi", lines[^1]);
    }

    [Fact]
    public void Put_ThenText_PrintsTheText()
    {
        Assert.Equal("hello world\n", Clip("put", "hello world", "text").Out);
    }

    [Fact]
    public void In_PutsAllOfStandardInputOnTheClipboard()
    {
        // The extra trailing newline is the tool's own line end, added after the text
        // "one\ntwo\n".
        Assert.Equal("one\ntwo\n\n", ClipIn(dir, "one\ntwo\n", "in", "text").Out);
    }

    [Fact]
    public void Clear_EmptiesTheClipboard()
    {
        Assert.Equal("No data in format : Text\n", Clip("put", "x", "clear", "text").Out);
    }

    [Fact]
    public void Formats_ListsEachFormat_AndOnlyTheHeaderOnAnEmptyClipboard()
    {
        string[] lines = Lines(Clip("put", "x", "formats").Out);
        Assert.Equal("Enumerating Formats:", lines[0]);
        Assert.Contains("  Text", lines);

        var (code, output) = Clip("clear", "formats", "put", "x", "text");
        Assert.Equal(0, code);
        // Right after clear, formats prints only its header, and the later put and text still
        // print x.
        Assert.Equal("Enumerating Formats:\nx\n", output);
    }

    [Fact]
    public void Display_PrintsAnArrayEntryByEntry()
    {
        Folder(".", "a.txt");
        string[] lines = Lines(Clip("files", "*.txt", "display", "FileDrop").Out);
        Assert.Equal(new[] { "Total 1 files.", "1 Entries:", Path.Combine(dir, "a.txt") }, lines);
    }

    [Fact]
    public void Files_ExtendsTheFileListOnceEach()
    {
        Folder(".", "a.txt", "b.txt", "c.log");
        string[] lines = Lines(Clip("files", "*.txt", "files", "*.txt", "files", "*.log", "flist").Out);
        // The counts go 2, 2, 3, because adding the same two .txt files a second time adds
        // nothing, and then c.log makes three.
        Assert.Equal(new[] { "Total 2 files.", "Total 2 files.", "Total 3 files.", "3 Entries:" }, lines[..4]);
        Assert.Equal(new[] { "a.txt", "b.txt", "c.log" }.Select(f => Path.Combine(dir, f)), lines[4..].Order());
    }

    [Fact]
    public void T2f_MakesTheTextAFileList_OneTrimmedPathACrlfLine()
    {
        // Split on CRLF, this gives "  /x/a.txt ", "", "/x/b.txt" and ""; the empty pieces are
        // dropped and the rest are trimmed, leaving two entries.
        string[] lines = Lines(ClipIn(dir, "  /x/a.txt \r\n\r\n/x/b.txt\r\n", "in", "t2f", "flist").Out);
        Assert.Equal(new[] { "2 Entries:", "/x/a.txt", "/x/b.txt" }, lines);

        // A bare LF separates nothing, and a line of spaces, not empty before trimming, stays.
        Assert.Equal("1 Entries:\n/x/a\n/x/b\n", ClipIn(dir, "/x/a\n/x/b", "in", "t2f", "flist").Out);
        // The middle line "  " counts as an entry and becomes an empty path, so the output is
        // compared whole rather than through Lines.
        Assert.Equal("3 Entries:\n/x/a\n\n/x/b\n", ClipIn(dir, "/x/a\r\n  \r\n/x/b", "in", "t2f", "flist").Out);
    }

    [Fact]
    public void Flist_WithNoFileList_SaysSo()
    {
        Assert.Equal("No \"FileDrop\" format in clipboard.\n", Clip("flist").Out);
    }

    [Fact]
    public void Fcopy_Fmove_Fdelete_ActOnEachFile()
    {
        string src = Folder("src", "a.txt", "b.txt");
        string copies = Folder("copies"), moved = Folder("moved");

        // Each path is printed as the working folder joined with the relative pattern, with the
        // ".." left unresolved.
        string output = ClipIn(copies, "", "files", "../src/*.txt", "fcopy").Out;
        Assert.Contains($"copy {copies}/../src/a.txt\n", output);
        Assert.Equal(new[] { "a.txt", "b.txt" }, Names(copies));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Names(src));

        output = ClipIn(moved, "", "files", "../src/*.txt", "fmove").Out;
        Assert.Contains($"move {moved}/../src/b.txt\n", output);
        Assert.Equal(new[] { "a.txt", "b.txt" }, Names(moved));
        Assert.Empty(Names(src));

        // This step runs inside the moved folder, so *.txt matches the files that fmove put there.
        output = ClipIn(moved, "", "files", "*.txt", "fdelete").Out;
        Assert.Contains($"delete {moved}/a.txt\n", output);
        Assert.Empty(Names(moved));
    }

    [Fact]
    public void Faction_RunsTheCommandWithThePathTwice()
    {
        Folder(".", "a.txt");
        string path = Path.Combine(dir, "a.txt");
        string[] lines = Lines(Clip("files", "*.txt", "faction", "echo").Out);
        // The last two lines are the command line that was run and echo's own output, with the
        // path quoted twice in the first.
        Assert.Equal(new[] { $"> echo \"{path}\" \"{path}\"", $"{path} {path}" }, lines[^2..]);
    }

    [Theory]
    [InlineData("cut", "02 00 00 00 ")]
    [InlineData("copy", "05 00 00 00 ")]
    public void CutAndCopy_MarkTheFileListWithADropEffect(string word, string dump)
    {
        Folder(".", "a.txt");
        string output = Clip("files", "*.txt", word, "formats", "display", "Preferred DropEffect", "flist").Out;
        Assert.Contains("  FileDrop\n", output);
        Assert.Contains("  Preferred DropEffect\n", output);
        // The four-byte dump differs by word: cut writes 02 and copy writes 05 as the first byte.
        Assert.Contains("Dumping MemoryStream (Length=4, Capacity=4)\n" + dump, output);
        Assert.EndsWith($"1 Entries:\n{dir}/a.txt\n", output);
    }

    [Fact]
    public void Paste_MovesOnlyAfterCut_AndCopiesOtherwise()
    {
        string src = Folder("src", "a.txt");
        string unmarked = Folder("unmarked"), copied = Folder("copied"), cut = Folder("cut");

        // With no drop-effect mark at all, paste copies, just as it does after copy.
        Assert.EndsWith($"copy {unmarked}/../src/a.txt\n", ClipIn(unmarked, "", "files", "../src/*.txt", "paste").Out);
        Assert.EndsWith($"copy {copied}/../src/a.txt\n", ClipIn(copied, "", "files", "../src/*.txt", "copy", "paste").Out);
        Assert.Equal(new[] { "a.txt" }, Names(copied));
        Assert.Equal(new[] { "a.txt" }, Names(src));

        Assert.EndsWith($"move {cut}/../src/a.txt\n", ClipIn(cut, "", "files", "../src/*.txt", "cut", "paste").Out);
        Assert.Equal(new[] { "a.txt" }, Names(cut));
        Assert.Empty(Names(src));
    }

    [Fact]
    public void MissingArgument_ShowsTheUsageAndStopsTheWholeSequence()
    {
        var (code, output) = Clip("put", "x", "text", "display");
        Assert.NotEqual(0, code);
        Assert.StartsWith("Missing argument for: display\nClip v1.11 - A Clipboard tool for the Command Line\n", output);
        // Since x is never printed, text did not run either, even though it comes before display.
        Assert.DoesNotContain("\nx\n", output);
    }
}
