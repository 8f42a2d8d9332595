/*
 * Builds a flyout where the user picks a billing rule and a period, previews the resulting bills
 * from the workspace and issues the checked ones. Prepare fetches options and tariffs, derives a
 * default period and wires the controls so that any edit clears shown results. Calculate requests
 * a preview and drops it if the inputs changed while it was pending. Issue writes the checked rows
 * under a request id that is kept while the selection stays the same, then moves the ledger to the
 * period's month and reloads it.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using DalmeTix.Services;

namespace DalmeTix.Controls;

sealed partial class MunicipalUtilitiesPanel
{
    async Task Prepare(FrameworkElement anchor)
    {
        BillingOptions options;
        Tariff[] tariffs;
        options = await FetchBillingOptionsAsync();
        tariffs = await FetchTariffsAsync();
        // ToDictionary throws if two tariffs share a Revision, so revisions must be unique.
        var names = tariffs.ToDictionary(tariff => tariff.Revision, tariff => tariff.Name);
        if (options.Rules.Length == 0)
            throw new XNetApiException("dalmetix-utility-billing-no-rules");
        // The default period starts at ledgerMonth when that is before today, otherwise on the 1st
        // of the previous month; if today is the 1st and ledgerMonth equals it, the previous month
        // is used.
        DateOnly firstDay = ledgerMonth < options.Today ? ledgerMonth : new DateOnly(options.Today.Year, options.Today.Month, 1).AddMonths(-1);
        // Takes the month's last day, then caps the span at 30 days, so in a 31-day month it ends
        // on the 30th, and ends it no later than yesterday.
        DateOnly lastDay = firstDay.AddMonths(1).AddDays(-1);
        if (lastDay > firstDay.AddDays(29)) lastDay = firstDay.AddDays(29);
        if (lastDay >= options.Today) lastDay = options.Today.AddDays(-1);
        var stack = new StackPanel { Spacing = 8, Width = 690, Margin = new Thickness(6) };
        var popup = new Flyout
        {
            Content = new ScrollViewer
            {
                Content = stack,
                MaxHeight = 640
            }
        };
        stack.Children.Add(Text(T("Подготви пресметка", "Prepare billing"), 20));
        // Newest rules come first, and rules with the same start are ordered by issuer name.
        BillingRule[] rules = [.. options.Rules
            .OrderByDescending(rule => rule.From)
            .ThenBy(rule => rule.Issuer.Name)];
        // A rule whose tariff revision is not in the fetched tariffs is labelled "Earlier
        // revision".
        Func<BillingRule, string> label = rule =>
            $"{rule.Issuer.Name} · {ModeLabel(BillingServices, rule.Service)} · {names.GetValueOrDefault(rule.TariffRevision, T("Претходна верзија", "Earlier revision"))} · {rule.From.ToString("d", UtilityCulture)}–{rule.Through.ToString("d", UtilityCulture)}";
        // A rule covers the default period only if its validity span contains both the first and
        // the last day.
        Predicate<BillingRule> covers = rule => rule.From <= firstDay && rule.Through >= lastDay;
        var results = new StackPanel { Spacing = 8 };
        // A prepared bill is invalidated by editing the selected period or
        // issuer.
        Action staleResult = () => results.Children.Clear();
        var issuer = new ComboBox
        {
            Header = T("Издавач, услуга и тарифа", "Issuer, service and tariff"),
            ItemsSource = rules.Select(label).ToArray(),
            SelectedIndex = Array.FindIndex(rules, covers),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        stack.Children.Add(issuer);
        var from = DateField(stack, T("Период од", "Period from"), firstDay);
        var through = DateField(stack, T("Период до (вклучително)", "Period through (inclusive)"), lastDay);
        var feedback = Text("");
        stack.Children.Add(feedback);
        var calculate = new Button { Content = T("Пресметај", "Calculate") };
        stack.Children.Add(calculate);
        stack.Children.Add(results);
        // Changing the rule or either date clears the preview, so an Issue button never stays next
        // to inputs it does not match.
        issuer.SelectionChanged += (_, _) => staleResult();
        from.DateChanged += (_, _) => staleResult();
        through.DateChanged += (_, _) => staleResult();

        async void Calculate(object _, RoutedEventArgs _e)
        {
            await RunAsync(async () =>
            {
                staleResult();
                // With no rule selected, the preview request is not sent.
                if (issuer.SelectedIndex < 0) throw new FormatException();
                Guid ruleId = rules[issuer.SelectedIndex].Id;
                DateOnly periodFrom = DateValue(from);
                DateOnly periodThrough = DateValue(through);
                JsonElement payload = await workspace.ReadAsync(
                    "utilities.ledger.billing.preview",
                    lifetime.Token,
                    new { ruleId, periodFrom, periodThrough });
                BillingPreview preview = JsonSerializer.Deserialize<BillingPreview>(payload, StructureWorkspace.Json)
                    ?? throw new XNetApiException("invalid-response");
                // The user may edit the inputs while the preview loads; a preview for the old rule
                // or dates is discarded instead of shown.
                if (issuer.SelectedIndex < 0 || rules[issuer.SelectedIndex].Id != ruleId
                    || DateValue(from) != periodFrom || DateValue(through) != periodThrough)
                    return;
                // Rows with a bill can be issued; the remaining rows are counted for review.
                int issuable = preview.Rows.Count(row => row.Bill is not null);
                results.Children.Add(Text($"{T("Подготвени", "Ready")} {issuable} · {T("За проверка", "Review")} {preview.Rows.Length - issuable} · {T("Без доделена тарифа", "Unassigned tariff")} {preview.Unassigned}"));
                var issue = new Button { Content = T("Издај избрани", "Issue selected"), IsEnabled = issuable > 0 };
                results.Children.Add(issue);
                var selection = new List<(BillingReview Row, CheckBox Toggle)>();
                foreach (BillingReview row in preview.Rows)
                {
                    var card = LedgerCard(row.Name, results);
                    card.Children.Add(Text(row.Address));
                    // Only rows with a bill document get a checkbox, checked by default; other
                    // rows show their problem text.
                    if (row.Bill?.Document is { } document)
                    {
                        var check = BillingToggle(card, $"{T("За издавање", "Include")} · {Money(row.Bill.Total)}");
                        check.IsChecked = true;
                        selection.Add((row, check));
                        foreach (BillingLine line in document.Lines) card.Children.Add(Text(BillingLineText(line)));
                    }
                    else card.Children.Add(Text(BillingProblem(row.Problem)));
                }
                // previousSelection starts empty, so the first Issue with at least one row always
                // replaces this id.
                var request = Guid.NewGuid();
                Guid[] previousSelection = [];

                async void Issue(object _, RoutedEventArgs _e)
                {
                    await RunAsync(async () =>
                    {
                        var rows = selection
                            .Where(item => item.Toggle.IsChecked == true)
                            .Select(item => new { item.Row.EntryId, item.Row.Fingerprint })
                            .ToArray();
                        // Between 1 and 1000 checked rows are accepted per write.
                        if (rows is not { Length: >= 1 and <= 1000 })
                            throw new XNetApiException("dalmetix-utility-billing-count");
                        Guid[] selectedRows = [.. rows.Select(row => row.EntryId)];
                        // A new selection deliberately reserves a new
                        // write request instead of reusing the previous one.
                        if (!previousSelection.SequenceEqual(selectedRows))
                        {
                            // The comparison is order-sensitive, but rows keep the preview order,
                            // so clicking again with the same boxes checked reuses the same
                            // request id.
                            request = Guid.NewGuid();
                            previousSelection = selectedRows;
                        }
                        await workspace.WriteAsync(
                            "utilities.ledger.billing.issue",
                            new { ruleId, periodFrom, periodThrough, rows },
                            lifetime.Token,
                            request);
                        // The ledger is moved to the period's month before reloading, so the
                        // reload shows the issued period.
                        ledgerMonth = new(periodThrough.Year, periodThrough.Month, 1);
                        popup.Hide();
                        await ReadLedgerAsync();
                    }, feedback);
                }
                // Each Calculate builds a new Issue button bound to that preview's rule, dates and
                // rows.
                issue.Click += Issue;
            }, feedback);
        }
        calculate.Click += Calculate;
        popup.ShowAt(anchor);
    }
}
