/*
 * Points XDG_DATA_HOME at an empty temp folder. Fresh Language instances then show that mk is the
 * default, that Select keeps en for later instances, that Text returns the English string, and
 * that an unknown code becomes mk and stays saved.
 */
using DalmeTix.Services;
using Xunit;

namespace DalmeTix.Tests;

[Collection("environment")]
public class LanguageTests
{
    [Fact]
    public void ChoiceIsKeptAcrossInstancesAndAnythingButEnglishFallsBackToMacedonian()
    {
        var folder = Directory.CreateTempSubdirectory();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.FullName);
        try
        {
            Assert.Equal("mk", new Language().Code);

            new Language().Select("en");
            var english = new Language();
            Assert.Equal("en", english.Code);
            Assert.Equal("Save", english.Text("Зачувај", "Save"));

            english.Select("de");
            Assert.Equal("mk", english.Code);
            Assert.Equal("mk", new Language().Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            folder.Delete(true);
        }
    }
}
