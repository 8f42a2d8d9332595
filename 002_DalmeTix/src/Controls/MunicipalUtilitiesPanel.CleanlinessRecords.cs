/*
 * Declares private immutable records nested in the panel for teams, programs and orders, plus a
 * Register record that bundles arrays of each with a flag, a date and a Guid array into one value.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed record Team(Guid OrganId, string Name, StructureName[] OfficialNames);

    private sealed record Program(
        Guid Id, Guid OrganId, string Act, string Zone, DateOnly From, DateOnly To,
        string Activity, string Unit, decimal Planned, decimal Budget, string Schedule);

    /// <summary>
    /// Done, Evidence, CompletedOn and Review are nullable, so an order can exist with none of
    /// these values set.
    /// </summary>
    private sealed record Order(
        Guid Id, Guid ProgramId, long Version, string Source, string Location, DateOnly Due, decimal Quantity,
        string State, decimal? Done, string? Evidence, DateOnly? CompletedOn,
        string? Review);

    private sealed record Register(
        bool Mayor, DateOnly Today, Guid[] Managed, Team[] Teams,
        Program[] Programs, Order[] Orders);
}
