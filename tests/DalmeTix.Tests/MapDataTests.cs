/*
 * Loads the shipped map and checks that it has 80 municipalities with distinct codes from MK-1xx
 * to MK-8xx, one known name pair and a border. It also checks that a point lookup gives a
 * municipality's index, or -1 outside the bounds.
 */
using DalmeTix.Services;
using Windows.Foundation;
using Xunit;

namespace DalmeTix.Tests;

public class MapDataTests
{
    [Fact]
    public void ShippedMapHoldsEveryMunicipalityAndFindsThemByPoint()
    {
        var map = MapData.Load();

        Assert.Equal(80, map.Municipalities.Count);
        Assert.Equal(80, map.Municipalities.Select(m => m.Code).Distinct().Count());
        Assert.All(map.Municipalities, m => Assert.Matches(@"^MK-[1-8]\d\d$", m.Code));
        var kichevo = map.Municipalities.Single(m => m.Code == "MK-307");
        Assert.Equal(("Кичево", "Kichevo"), (kichevo.Name, kichevo.EnglishName));
        Assert.NotEmpty(map.CountryBorder);

        var ring = kichevo.Rings.Single();
        // The mean of the ring's vertices is taken as a point inside this municipality's single
        // ring.
        var inside = new Point(ring.Average(p => p.X), ring.Average(p => p.Y));
        Assert.Equal(map.Municipalities.IndexOf(kichevo), map.FindMunicipality(inside));
        Assert.Equal(-1, map.FindMunicipality(new Point(map.Bounds.Left - 10, map.Bounds.Top - 10)));
    }
}
