/*
 * Checks IniFile against a random temp file: a missing file is created holding only an empty
 * option section, and a value one instance writes is read back by a new one.
 */
using System;
using System.IO;
using WeldeTix;
using Xunit;

public class IniFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own file, which Dispose deletes.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");

    public void Dispose() => File.Delete(path);

    [Fact]
    public void MissingFileIsCreatedWithAnEmptyOptionSection()
    {
        IniFile ini = new IniFile(path);

        Assert.Equal("[option]", File.ReadAllText(path).Trim());
        Assert.Equal("", ini.IniReadValue("option", "width"));
    }

    [Fact]
    public void WrittenValueIsReadBackFromTheFile()
    {
        new IniFile(path).IniWriteValue("option", "width", "1680");

        Assert.Equal("1680", new IniFile(path).IniReadValue("option", "width"));
    }
}
