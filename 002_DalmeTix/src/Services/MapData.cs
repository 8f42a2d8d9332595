/*
 * Builds the municipality map from a topology JSON asset in which each municipality's outer rings
 * are chains of shared, optionally reversed arcs, and then answers which municipality contains a
 * point. Load stitches arcs into point rings and records a bounding box per municipality in a list
 * kept parallel to Municipalities. It also collects once-used arcs as the country border and
 * computes the overall Bounds. FindMunicipality uses the parallel boxes to skip municipalities
 * cheaply before running a winding-number test.
 */
using Windows.Foundation;
using System.Text.Json;

namespace DalmeTix.Services;

public sealed record Municipality(string Name, string EnglishName, List<List<Point>> Rings, string Code);

public sealed class MapData
{
    public List<Municipality> Municipalities { get; } = [];
    public List<List<Point>> CountryBorder { get; } = [];
    public Rect Bounds { get; private set; }

    /// <summary>
    /// Indexed in step with Municipalities; both are filled together only in Load.
    /// </summary>
    private readonly List<Rect> municipalityBounds = [];

    public static MapData Load()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "municipalities_osm_topology_screen.json")));
        var arcs = document.RootElement.GetProperty("arcs").EnumerateObject().ToDictionary(a => a.Name, a => DeduplicateConsecutivePoints(a.Value.EnumerateArray().Select(p => new Point(p[0].GetDouble(), p[1].GetDouble()))));
        var uses = new Dictionary<string, int>();
        var map = new MapData();
        foreach (var item in document.RootElement.GetProperty("municipalities").EnumerateArray())
        {
            string Name(string key, string fallback) => item.TryGetProperty(key, out var value) ? value.GetString() ?? fallback : fallback;
            var rings = new List<List<Point>>();
            foreach (var ring in item.GetProperty("outer_rings").EnumerateArray())
            {
                var coordinates = new List<Point>();
                foreach (var step in ring.EnumerateArray())
                {
                    var id = step.GetProperty("arc").GetString()!;
                    // Counts uses of each arc across all rings of all municipalities; the counts
                    // feed the country border below.
                    uses[id] = uses.GetValueOrDefault(id) + 1;
                    IEnumerable<Point> arcPoints = arcs[id];
                    if (step.GetProperty("reversed").GetBoolean()) arcPoints = arcPoints.Reverse();
                    // Skips a point equal, within .001, to the previous one, so the joint where
                    // one arc ends and the next begins is not doubled.
                    foreach (var point in arcPoints)
                        if (coordinates.Count == 0 || !PointsEqual(coordinates[^1], point)) coordinates.Add(point);
                }
                // Rings with fewer than three points enclose no area and are dropped; a
                // municipality left with no rings gets a default bounds box.
                if (coordinates.Count >= 3) rings.Add(coordinates);
            }
            // Names prefer the short form, then the full one; the English name finally falls back
            // to the Macedonian name.
            var screenName = Name("short_name_mk", Name("name_mk", ""));
            map.Municipalities.Add(new(screenName, Name("short_name_en", Name("name_en", screenName)), rings, item.GetProperty("iso3166_2").GetString()!));
            map.municipalityBounds.Add(GetBounds(rings.SelectMany(r => r)));
        }
        // An arc used by exactly one ring has no neighbouring municipality on its other side, so
        // it lies on the country's outer edge.
        foreach (var arc in arcs.Where(a => uses.GetValueOrDefault(a.Key) == 1)) map.CountryBorder.Add(arc.Value);
        var points = map.Municipalities.SelectMany(m => m.Rings).SelectMany(r => r).ToList();
        // Min throws if no municipality produced any ring.
        var minX = points.Min(p => p.X); var minY = points.Min(p => p.Y);
        map.Bounds = new Rect(minX, minY, points.Max(p => p.X) - minX, points.Max(p => p.Y) - minY);
        return map;
    }

    private static bool PointsEqual(Point a, Point b) => Math.Abs(a.X - b.X) < .001 && Math.Abs(a.Y - b.Y) < .001;
    private static List<Point> DeduplicateConsecutivePoints(IEnumerable<Point> points)
    {
        var result = new List<Point>();
        foreach (var point in points)
            if (result.Count == 0 || !PointsEqual(result[^1], point)) result.Add(point);
        return result;
    }
    private static Rect GetBounds(IEnumerable<Point> points)
    {
        var list = points.ToList();
        return list.Count == 0 ? default : new Rect(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X) - list.Min(p => p.X), list.Max(p => p.Y) - list.Min(p => p.Y));
    }

    public int FindMunicipality(Point point)
    {
        // Scans from the last municipality backwards, so where areas overlap the later one in the
        // file wins.
        for (var index = Municipalities.Count - 1; index >= 0; index--)
        {
            var bounds = municipalityBounds[index];
            if (point.X < bounds.Left || point.X > bounds.Right || point.Y < bounds.Top || point.Y > bounds.Bottom) continue;
            var winding = 0;
            foreach (var ring in Municipalities[index].Rings)
            {
                var first = ring[^1];
                foreach (var second in ring)
                {
                    var segmentX = second.X - first.X; var segmentY = second.Y - first.Y;
                    var cross = segmentX * (point.Y - first.Y) - segmentY * (point.X - first.X);
                    // A point on an edge (near-zero cross product, inside the segment's box)
                    // returns at once, so border clicks resolve to the first municipality checked.
                    // Zero-length segments are excluded.
                    if (segmentX * segmentX + segmentY * segmentY > 0 && Math.Abs(cross) < .00000001 && point.X >= Math.Min(first.X, second.X) && point.X <= Math.Max(first.X, second.X) && point.Y >= Math.Min(first.Y, second.Y) && point.Y <= Math.Max(first.Y, second.Y)) return index;
                    // Winding number: an upward crossing with positive cross product adds one, and
                    // a downward crossing with negative cross product subtracts one. All rings of
                    // the municipality add to one total.
                    if (first.Y <= point.Y && second.Y > point.Y && cross > 0) winding++;
                    else if (first.Y > point.Y && second.Y <= point.Y && cross < 0) winding--;
                    first = second;
                }
            }
            if (winding != 0) return index;
        }
        // -1 means no municipality contains the point.
        return -1;
    }
}
