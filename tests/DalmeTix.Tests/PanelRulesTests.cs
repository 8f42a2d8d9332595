/*
 * Reaches MunicipalUtilitiesPanel's private static helpers through reflection, and uses
 * StructureUnit.Label directly.
 */
using System.Reflection;
using DalmeTix.Controls;
using DalmeTix.Services;
using Xunit;

namespace DalmeTix.Tests;

/// <summary>
/// Rules the panels' jobs rest on that need no Windows runtime; the panels themselves build WinUI
/// controls, which run only on Windows.
/// </summary>
public class PanelRulesTests
{
    /// <summary>
    /// GetMethod gives null for a wrong name, so a misspelt name fails the test with a
    /// NullReferenceException.
    /// </summary>
    private static T Call<T>(string name, params object?[] arguments) =>
        (T)typeof(MunicipalUtilitiesPanel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

    [Fact]
    public void MeterReadingsTakeAPointOrCommaWithAtMostTwoDecimalsWithinRange()
    {
        bool Reads(string text, out decimal value)
        {
            // Reflection writes the out value back into the argument array, so the parsed amount
            // is read from slot 1 after the call.
            object?[] arguments = [text, 0m];
            var accepted = Call<bool>("TryReadingAmount", arguments);
            value = (decimal)arguments[1]!;
            return accepted;
        }

        Assert.True(Reads(" 12,5 ", out var comma));
        Assert.Equal(12.5m, comma);
        // 1000000000.00 is the highest value accepted and one hundredth more is refused. Three
        // decimals, a minus sign, an inner space or empty text are refused at any size.
        Assert.True(Reads("1000000000.00", out _));
        Assert.False(Reads("1000000000.01", out _));
        Assert.False(Reads("1.005", out _));
        Assert.False(Reads("-1", out _));
        Assert.False(Reads("1 200", out _));
        Assert.False(Reads("", out _));
    }

    [Fact]
    public void LegacyCustomerAddressMatchesAStreetOnlyAsAWholeNameFollowedByAHouseNumber()
    {
        string? Match(string address, string street) => (string?)typeof(MunicipalUtilitiesPanel)
            .GetMethod("MatchLegacyStreet", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [address, street]);

        // The street is matched ignoring case, and the text after it is returned as the house
        // number. That text is empty when nothing follows, and the result is null when letters
        // continue the name or a word such as север follows.
        Assert.Equal("12a", Match("Илинденска 12a", "илинденска"));
        Assert.Equal("бб", Match("Илинденска бб", "Илинденска"));
        Assert.Equal("", Match("Илинденска", "Илинденска"));
        Assert.Null(Match("Илинденскаа 3", "Илинденска"));
        Assert.Null(Match("Илинденска север", "Илинденска"));
        Assert.Null(Match("Маршал Тито 3", "Илинденска"));
    }

    [Fact]
    public void StructureLabelsPreferTheLanguageThenTheFirstNameWithItsTagThenTheId()
    {
        var id = Guid.NewGuid();
        // The tag MK matches mk. A language with no name of its own takes the first name with its
        // tag in brackets, and a unit with no names shows its id.
        StructureName[] names = [new("de", "Finanzen"), new("MK", "Финансии")];

        Assert.Equal("Финансии", new StructureUnit(id, null, "unit", names).Label("mk"));
        Assert.Equal("Finanzen (de)", new StructureUnit(id, null, "unit", names).Label("en"));
        Assert.Equal(id.ToString(), new StructureUnit(id, null, "unit", []).Label("mk"));
    }
}
