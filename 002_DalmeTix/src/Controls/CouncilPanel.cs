/*
 * Builds a WinUI page for a municipal council register: it lists meetings page by page, shows one
 * meeting with its agenda items, votes and publication steps, and opens forms that post changes.
 * Every button made by Button runs its work through RunAsync, which lets one operation run at a
 * time, shows progress and turns server error codes into bilingual messages. The list and detail
 * views fetch data through the injected send delegate. Forms are built with the nested Editor, and
 * Form sends their values as a change request and then renders the meeting the server returns. The
 * meeting field holds the last loaded meeting, which Schedule, Form and the review flow read.
 * After a failed write, refreshRequired blocks further saves until a fresh load succeeds.
 */
using System.Globalization;
using System.Text.Json;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace DalmeTix.Controls;

internal sealed class CouncilPanel
{
    /// <summary>
    /// Sent as municipalityCode in every list, detail and change request.
    /// </summary>
    internal const string Municipality = "MK-307";
    /// <summary>
    /// Web defaults bind the camelCase JSON properties case-insensitively to the PascalCase record
    /// members at the end of the class.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Every displayed time, every time entered in a form and the "today" used for deadline checks
    /// are taken in this zone. It is looked up by its Windows zone id, and FindSystemTimeZoneById
    /// throws TimeZoneNotFoundException if the system has no such zone.
    /// </summary>
    static readonly TimeZoneInfo Skopje = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
    /// <summary>
    /// Called with a Macedonian text first and an English text second, and returns the text to
    /// display. RunAsync also compares its "Working…" result against message.Text, so the same pair
    /// must be used in both places.
    /// </summary>
    readonly Func<string, string, string> t;
    /// <summary>
    /// Takes an operation name, a payload object and the cancellation token, and returns the JSON
    /// response. The three operations used here are list, detail and change.
    /// </summary>
    readonly Func<string, object, CancellationToken, Task<JsonElement>> send;
    /// <summary>
    /// Chooses between two sets of controls: meeting and vote actions for the chair, or receipt,
    /// stay, publication and oversight steps for the other side in ItemActions.
    /// </summary>
    readonly bool chair;
    /// <summary>
    /// The single content panel. Every view is rebuilt into it by Reset, so only one list, meeting
    /// or form is shown at a time.
    /// </summary>
    readonly StackPanel page = new() { Spacing = 10, Padding = new(24) };
    /// <summary>
    /// Kept across resets. Reset re-adds it under each title so that error and progress text stays
    /// in a fixed place.
    /// </summary>
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Stored by OpenAsync and passed to every send call. Once it is cancelled, RunAsync starts no
    /// further actions.
    /// </summary>
    CancellationToken token;
    Meeting meeting;
    /// <summary>
    /// busy blocks overlapping actions started from any button. refreshRequired is set after a
    /// write whose outcome is uncertain, and only a successful list or meeting load clears it.
    /// </summary>
    bool busy, refreshRequired;
    /// <summary>
    /// The page last loaded by ListAsync. The Back and Refresh buttons return to it.
    /// </summary>
    int pageIndex;
    internal ScrollViewer View { get; }

    internal CouncilPanel(
        Func<string, string, string> translate,
        Func<string, object, CancellationToken, Task<JsonElement>> transport,
        bool chair)
    {
        t = translate;
        send = transport;
        this.chair = chair;
        View = new() { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Adds a Refresh button before the first load. If that load fails, the user keeps a way to
    /// retry, because the button is only replaced when ListAsync succeeds and calls Reset.
    /// </summary>
    internal Task OpenAsync(CancellationToken ct)
    {
        token = ct;
        Reset(t("Совет на Општина Кичево", "Municipality of Kichevo Council"));
        page.Children.Add(
            Button(t("Освежи", "Refresh"), () => ListAsync(0)));
        return RunAsync(() => ListAsync(0));
    }

    /// <summary>
    /// Every view change goes through here. It clears the panel, shows the title and the shared
    /// message line, empties the message, and scrolls to the top with animation disabled.
    /// </summary>
    void Reset(string title)
    {
        page.Children.Clear();
        page.Children.Add(Label(title, 25));
        page.Children.Add(message);
        message.Text = "";
        View.ChangeView(null, 0, null, true);
    }

    /// <summary>
    /// Wraps every button action. It refuses to start while another action is running or after
    /// cancellation. It refuses a write while a refresh is pending. It clears the progress text
    /// only if the action left it unchanged, so a message set during the action stays visible. The
    /// finally block clears busy on every path, including the early return on cancellation.
    /// </summary>
    async Task RunAsync(Func<Task> action, bool write = false)
    {
        if (busy || token.IsCancellationRequested) return;
        // Stops a save from using data that may be stale after an earlier failed write. The user
        // has to reload the list or the meeting first.
        if (write && refreshRequired)
        {
            message.Text = t("Освежете ја состојбата пред повторен обид.",
                             "Refresh the current state before trying again.");
            return;
        }
        busy = true;
        message.Text = t("Се обработува…", "Working…");
        try
        {
            await action();
            // Reset empties the message, so after any view change this test is false and the text
            // is already blank. A message written during the action is kept.
            if (message.Text == t("Се обработува…", "Working…")) message.Text = "";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (XNetApiException error)
        {
            // A failed write marks the view stale unless the code is one of the five listed here.
            // For those codes the user can correct the input and save again without refreshing.
            // For example, "council-stale" on a save sets the flag, while "council-invalid-vote"
            // does not. A failed read never sets it.
            refreshRequired = refreshRequired || write && error.Code is not
                ("council-invalid" or "council-invalid-vote" or "council-no-quorum" or
                 "council-invalid-gazette" or "council-notice-deadline");
            message.Text = error.Code switch
            {
                "council-no-quorum" => t(
                    "Нема кворум. Евидентирајте го тоа во прегледот на седницата.",
                    "There is no quorum. Record this in the meeting overview."),
                "council-invalid-vote" => t(
                    "Проверете го бројот на присутни, гласовите и изземањата.",
                    "Check attendance, votes and recusals."),
                "council-notice-deadline" => t(
                    "Проверете го рокот за најавата и поканите до советниците.",
                    "Check the deadlines for the public notice and invitations."),
                "council-stale" or "council-state" => t(
                    "Ова дејство бара освежување или друг чекор во постапката.",
                    "Refresh or complete the preceding step first."),
                "council-duplicate" => t(
                    "Бројот на седницата или барањето е веќе запишан.",
                    "The meeting number or request is already recorded."),
                "council-forbidden" => t(
                    "За ова дејство е потребно важечко овластување.",
                    "A current authorization is required."),
                "council-invalid-gazette" => t(
                    "Внесете HTTPS врска до официјалниот гласник на Кичево.",
                    "Enter an HTTPS link to Kichevo's official gazette."),
                "council-invalid" => t(
                    "Проверете ги задолжителните полиња и датумите.",
                    "Check the required fields and dates."),
                "unknown-operation" or "operation-not-allowed-for-client" or "unsupported-operation" => t(
                    "API-то за Советот сè уште не е достапно на овој сервер.",
                    "The Council API is not yet available on this server."),
                _ => t("Барањето не успеа. Освежете ја состојбата.",
                       "The request failed. Refresh the current state.")
            };
        }
        catch (FormatException)
        {
            message.Text = t("Внесете цел број во нумеричките полиња.",
                             "Enter a whole number in numeric fields.");
        }
        catch
        {
            refreshRequired = refreshRequired || write;
            message.Text = t("Врската е прекината. Освежете пред повторно зачувување.",
                             "The connection was interrupted. Refresh before saving again.");
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Requests one page of meetings and sends the page index as skip. A null deserialisation
    /// result is turned into an XNetApiException, so it is reported like a server error.
    /// </summary>
    async Task<MeetingList> LoadListAsync(int index) =>
        JsonSerializer.Deserialize<MeetingList>(
            await send("dalmetix.council.list", new { municipalityCode = Municipality, skip = index }, token),
            Json) ?? throw new XNetApiException("invalid-response");

    /// <summary>
    /// Loads the page before touching the UI, so a failed load leaves the current view and the
    /// stored pageIndex unchanged. On success it forgets the open meeting, clears the stale flag
    /// and rebuilds the list. Newer and Older buttons appear only when index is above zero or the
    /// server reports HasNext. For example, at index 0 with HasNext true, only the Older button
    /// (index 1) is shown.
    /// </summary>
    async Task ListAsync(int index)
    {
        var result = await LoadListAsync(index);
        // Stored only after a successful load, so Back and Refresh return to the last page that
        // actually loaded.
        pageIndex = index;
        meeting = null;
        refreshRequired = false;
        Reset(t("Совет на Општина Кичево", "Municipality of Kichevo Council"));
        page.Children.Add(Label(chair
            ? t("Пилот · јавни седници и евиденција на службени дејства",
                "Pilot · public meetings and records of official actions")
            : t("Прописи доставени за проверка и објава",
                "Regulations delivered for review and publication"),
            14));
        page.Children.Add(Button(t("Освежи", "Refresh"), () => ListAsync(pageIndex)));
        if (chair)
            page.Children.Add(Button(t("Закажи седница", "Schedule meeting"), () => Schedule(false)));

        if (result.Meetings.Length == 0)
            page.Children.Add(Label(t("Нема седници на оваа страница.", "There are no meetings on this page."), 14));
        // Each row button captures its own meeting id and opens the detail view for it.
        foreach (var row in result.Meetings)
            page.Children.Add(Button(
                $"{MeetingName(row.Number)} · {When(row.Scheduled)} · {State(row.Status)}",
                () => LoadMeetingAsync(row.Id)));

        if (index > 0)
            page.Children.Add(Button(
                t("Понови седници", "Newer meetings"), () => ListAsync(index - 1)));
        if (result.HasNext)
            page.Children.Add(Button(
                t("Постари седници", "Older meetings"), () => ListAsync(index + 1)));
    }

    /// <summary>
    /// Used by the meeting's Refresh button, by a form's Back button and by the review flow. It
    /// sets the meeting field through ShowMeeting.
    /// </summary>
    async Task LoadMeetingAsync(Guid id)
    {
        ShowMeeting(await send("dalmetix.council.detail",
            new { municipalityCode = Municipality, meetingId = id }, token));
    }

    /// <summary>
    /// Shared by detail loads and by the response to a saved change. The stored meeting becomes the
    /// base for the next form's expectedVersion. Clearing refreshRequired here is what allows the
    /// next save.
    /// </summary>
    void ShowMeeting(JsonElement result)
    {
        meeting = JsonSerializer.Deserialize<Meeting>(result, Json)
            ?? throw new XNetApiException("invalid-response");
        refreshRequired = false;
        RenderMeeting(meeting);
    }

    /// <summary>
    /// Renders from the given record without fetching, so ReviewAsync can return to the original
    /// meeting without a network call. Notes with blank values are skipped, and the chair's actions
    /// appear above the agenda.
    /// </summary>
    void RenderMeeting(Meeting current)
    {
        Reset(MeetingName(current.Number));
        page.Children.Add(
            Button(t("Назад кон седниците", "Back to meetings"), () => ListAsync(pageIndex)));
        page.Children.Add(
            Button(t("Освежи", "Refresh"), () => LoadMeetingAsync(current.Id)));
        page.Children.Add(Label(
            $"{When(current.Scheduled)} · {current.Venue}\n" +
            $"{Kind(current.Kind)} · {State(current.Status)}", 17));
        Note(page, t("Акт за свикување", "Call document"), current.CallReference);
        if (current.RequestedOn is { } requestedOn)
            Note(page, t("Барање за свикување", "Request to call the meeting"),
                $"{requestedOn:yyyy-MM-dd} · {CallSource(current.CallSource)}");
        Note(page, t("Причина", "Reason"), current.Reason);
        // A null DateOnly formats as an empty string. Trim then drops the leading space, so a
        // reference alone shows cleanly, and if both parts are missing the note is skipped
        // entirely.
        Note(page, t("Објава на најавата", "Public notice"),
            $"{current.NoticeDate:yyyy-MM-dd} {current.NoticeReference}".Trim());
        Note(page, t("Покана до советниците", "Councillors' invitation"),
            $"{current.InvitationDate:yyyy-MM-dd} {current.InvitationReference}".Trim());
        // OpeningVote holds the opening vote, which is the agenda vote for a regular meeting or
        // the grounds vote for an extraordinary one.
        if (current.OpeningVote != null)
            page.Children.Add(Label(VoteSummary(current.OpeningVote), 14));
        Note(page, t("Прозивка без кворум", "Roll call without quorum"), current.QuorumReference);
        Note(page, t("Доказ за откажување", "Cancellation evidence"), current.CancellationReference);
        Note(page, t("Записник", "Minutes"), current.MinutesReference);
        Note(page, t("Усвоен и потпишан записник", "Approved and signed minutes"), current.SignedMinutesReference);

        if (chair)
            MeetingActions(current);

        // Adopted and rejected agenda changes are both listed, each with its vote, inside a
        // collapsed expander.
        if (current.AgendaDecisions.Length > 0)
        {
            var box = new StackPanel { Spacing = 10 };
            foreach (var marked in current.AgendaDecisions)
                box.Children.Add(Label(
                    $"{AgendaChange(marked.Action)} · {marked.Title} · {Result(marked.Adopted)}\n" +
                    $"{marked.Reason}\n{VoteSummary(marked.Vote)}", 14));
            page.Children.Add(new Expander
            {
                Header = t("Гласања за измени на дневниот ред", "Votes on agenda changes"),
                Content = box
            });
        }

        page.Children.Add(Label(t("Дневен ред", "Agenda"), 20));
        foreach (var item in current.Items) RenderItem(current, item);
    }

    /// <summary>
    /// Builds one collapsible agenda entry. It shows the item's texts and references, its vote, its
    /// delivery, receipt, stay, publication and oversight records, then the computed deadlines and
    /// the actions allowed for this viewer.
    /// </summary>
    void RenderItem(Meeting current, Item item)
    {
        var body = new StackPanel { Spacing = 8 };
        Note(body, t("Правен основ", "Legal basis"), item.LegalBasis);
        Note(body, t("Материјали", "Materials"), item.MaterialReference);
        Note(body, t("Усвоени амандмани", "Adopted amendments"), item.AmendmentReference);
        Note(body, t("Финансиски одредби", "Funding provisions"), item.Finance);
        Note(body, t("Македонски текст", "Macedonian text"), item.TextMk);
        Note(body, t("Албански текст", "Albanian text"), item.TextSq);
        if (item.Vote != null)
            body.Children.Add(Label(VoteSummary(item.Vote) + "\n" + Result(item.Adopted), 16));
        if (item.RemovedFromAgenda)
            body.Children.Add(Label(t("Симната од дневниот ред", "Removed from the agenda"), 14));
        Note(body, t("Потпишан акт", "Signed act"), item.SignedReference);
        Note(body, t("Доставено до градоначалник", "Delivered to the mayor"),
            $"{item.DeliveredOn:yyyy-MM-dd} {item.DeliveryReference}".Trim());
        Note(body, t("Заведен прием", "Registered receipt"),
            $"{item.ReceivedOn:yyyy-MM-dd} {item.ReceiptReference}".Trim());
        Note(body, t("Запрена објава", "Publication stayed"),
            $"{item.HoldDecidedOn:yyyy-MM-dd} {item.HoldReference}".Trim());
        Note(body, t("Објавено решение за запирање", "Published stay decision"),
            $"{item.HoldPublishedOn:yyyy-MM-dd} {item.HoldNoticeReference}".Trim());
        // The heading depends on Reconfirmed, but the note appears only once ReviewReference is
        // non-blank.
        Note(body, item.Reconfirmed ? t("Потврдено по повторно разгледување", "Confirmed on reconsideration")
                                    : t("Непотврдено по повторно разгледување", "Not confirmed on reconsideration"),
            item.ReviewReference);
        // Gazette details are shown only after publication. The link appears only when GazetteUrl
        // parses as an absolute URI; anything else is left out without an error.
        if (item.PublishedOn is { } publishedOn)
        {
            Note(body, t("Број и датум на гласник", "Gazette issue and date"),
                $"{item.Issue} · {publishedOn:yyyy-MM-dd}");
            Note(body, t("Стапување во сила", "Effective date"),
                $"{item.EffectiveOn:yyyy-MM-dd} {item.EffectiveBasis}".Trim());
            if (Uri.TryCreate(item.GazetteUrl, UriKind.Absolute, out var gazetteLink))
                body.Children.Add(new HyperlinkButton
                {
                    Content = t("Отвори официјално издание", "Open official issue"),
                    NavigateUri = gazetteLink
                });
        }
        Note(body, t("Доставено за надзор", "Forwarded for oversight"),
            $"{item.ForwardedOn:yyyy-MM-dd} {item.OversightReference}".Trim());

        // Delivery and ordinary publication deadlines apply only to items that are not motions and
        // not reconsiderations of another meeting's item. For example, an item adopted on day D is
        // due to the mayor by D+3 and for publication by D+7. The publication deadline is dropped
        // once a stay is recorded.
        if (item.Rule != "motion" && item.ReviewsMeeting == null)
        {
            Deadline(body, t("Рок за доставување до градоначалник", "Deadline for delivery to the mayor"),
                item.AdoptedOn?.AddDays(3), item.DeliveredOn);
            if (item.HoldReference.Length == 0)
                Deadline(body, t("Општ рок за објава", "Ordinary publication deadline"),
                    item.AdoptedOn?.AddDays(7), item.PublishedOn);
        }
        // These two deadlines start from the stay notice date (+15 days) and the publication date
        // (+10 days), and appear only once those dates exist.
        Deadline(body, t("Рок за повторно разгледување", "Reconsideration deadline"),
            item.HoldPublishedOn?.AddDays(15), item.ReviewedOn);
        Deadline(body, t("Рок за доставување за надзор", "Deadline for forwarding for oversight"),
            item.PublishedOn?.AddDays(10), item.ForwardedOn);
        ItemActions(body, current, item);
        page.Children.Add(new Expander
        {
            Header = Label(item.Title + " / " + item.TitleSq, 16),
            Content = body,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        });
    }

    /// <summary>
    /// Offers only the chair actions that match the meeting's status. Draft allows editing, adding
    /// items, recording notice and cancelling. Called allows agenda votes, cancelling and recording
    /// no quorum. Open allows recording no quorum and closing. Later states allow rescheduling,
    /// closing or signing the minutes.
    /// </summary>
    void MeetingActions(Meeting current)
    {
        if (current.Status == "draft")
        {
            page.Children.Add(Button(t("Уреди термин", "Edit schedule"), () => Schedule(true)));
            page.Children.Add(Button(t("Додај точка", "Add agenda item"), () => AddItem(false)));
            AddForm(page, t("Евидентирај објава и покани", "Record notice and invitations"), "notice", f =>
            {
                f.Date("noticeDate", t("Датум на јавна објава", "Public notice date"));
                f.Text("noticeReference", t("Доказ за објавата на предлог-дневниот ред", "Evidence of publication of the proposed agenda"), 600);
                f.Date("invitationDate", t("Датум на доставување на поканите и материјалите", "Date invitations and materials were sent"));
                f.Text("invitationReference", t("Доказ за доставување до советниците", "Evidence of delivery to councillors"), 300);
            });
        }
        if (current.Status == "called")
        {
            // Adding an item by vote is offered only for regular meetings. For an extraordinary
            // meeting, the opening vote is on its grounds.
            if (current.Kind == "regular")
                page.Children.Add(Button(
                    t("Гласање за дополнување на дневниот ред", "Vote to add an agenda item"),
                    () => AddItem(true)));
            page.Children.Add(Button(
                current.Kind == "regular"
                    ? t("Гласање за дневен ред", "Vote on the agenda")
                    : t("Гласање за оправданост на вонредната седница", "Vote on the grounds for the extraordinary meeting"),
                () => VoteForm("open", null)));
        }
        if (current.Status is "draft" or "called")
            AddReference(page, t("Откажи седница", "Cancel meeting"), "cancel",
                t("Причина или референца на известувањето за откажување", "Reason or cancellation notice reference"));
        if (current.Status is "called" or "open")
            AddForm(page, t("Евидентирај дека нема кворум", "Record lack of quorum"), "no-quorum", f =>
            {
                f.Number("present", t("Присутни советници", "Councillors present"));
                f.Text("reference", t("Референца до прозивка", "Roll-call reference"), 300);
            });
        // Reuses the edit form, so the new call starts pre-filled from the failed meeting, but it
        // is sent as "reschedule".
        if (current.Status == "no-quorum")
            page.Children.Add(Button(
                t("Презакажи со нова покана", "Reschedule with a new invitation"),
                () => Schedule(true)));
        if (current.Status is "open" or "opening-rejected" or "interrupted")
            AddReference(page, t("Затвори седница", "Close meeting"), "close",
                t("Референца до записникот", "Minutes reference"));
        // Offered once the meeting is closed, and only until signed minutes are recorded.
        if (current.Status == "closed" && current.SignedMinutesReference.Length == 0)
            AddReference(page, t("Евидентирај усвоен и потпишан записник", "Record approved and signed minutes"), "sign-minutes",
                t("Архивска референца до усвоениот записник", "Archive reference for the approved minutes"));
    }

    /// <summary>
    /// The chair branch returns after adding its buttons, so the receipt, stay, publication and
    /// oversight steps below are shown only to the other side. Those steps appear in sequence:
    /// receipt first, then stay or publication, then forwarding for oversight.
    /// </summary>
    void ItemActions(StackPanel body, Meeting current, Item item)
    {
        if (chair)
        {
            if (current.Status == "draft")
                AddForm(body, t("Отстрани од предлог-дневниот ред", "Remove from proposed agenda"),
                    "remove-item", _ => { }, item);
            if (current.Status == "called" && current.Kind == "regular" && !item.RemovedFromAgenda)
            {
                body.Children.Add(Button(t("Гласање за симнување на точката", "Vote to remove the item"),
                    () => VoteForm("agenda-remove", item)));
                body.Children.Add(Button(t("Гласање за нов редослед", "Vote to move the item"),
                    () => VoteForm("agenda-move", item)));
            }
            // Voting is offered only while the meeting is open, for items not yet voted on and
            // still on the agenda.
            if (current.Status == "open" && item.Vote == null && !item.RemovedFromAgenda)
                body.Children.Add(Button(t("Внеси резултат од гласање", "Record the vote result"),
                    () => VoteForm("vote", item)));
            // Delivery to the mayor is offered for adopted items that are neither motions nor
            // reconsiderations, and only until a delivery date exists.
            if (item.Adopted && item.Rule != "motion" &&
                item.ReviewsMeeting == null && item.DeliveredOn == null)
                AddForm(body, t("Достави до градоначалникот", "Deliver to the mayor"), "deliver", f =>
                {
                    f.Text("signedReference", t("Број / референца на потпишаниот пропис", "Reference of the signed regulation"), 300);
                    f.Text("deliveryReference", t("Архивски број за доставување", "Delivery reference"), 300);
                }, item);
            if (item.HoldPublishedOn != null && item.ReviewedOn == null)
                body.Children.Add(Button(t("Стави на повторно разгледување", "Add for reconsideration"),
                    () => ReviewAsync(current, item), false));
            return;
        }
        if (item.ReceivedOn == null)
        {
            AddForm(body, t("Потврди прием", "Confirm receipt"), "receive", f =>
            {
                f.Date("date", t("Датум на службен прием", "Official receipt date"));
                f.Text("reference", t("Влезен архивски број", "Incoming archive reference"), 300);
            }, item);
            return;
        }
        if (item.PublishedOn == null)
        {
            // A stay can be recorded once. The stay notice form appears after the stay decision
            // date and disappears once the notice date is recorded.
            if (item.HoldReference.Length == 0)
                AddForm(body, t("Евидентирај запирање на објавата", "Record a stay of publication"), "hold", f =>
                {
                    f.Text("reference", t("Решение и образложение / архивски број", "Decision and reasons / archive reference"), 300);
                    f.Date("date", t("Датум на донесување на решението", "Date of the stay decision"));
                }, item);
            if (item.HoldDecidedOn != null && item.HoldPublishedOn == null)
                AddForm(body, t("Евидентирај објава на решението за запирање", "Record publication of the stay decision"), "hold-notice", f =>
                {
                    f.Text("reference", t("Доказ за објавување на решението", "Evidence of publication of the decision"), 300);
                    f.Date("date", t("Датум на објавување на решението", "Date the decision was published"));
                }, item);
            // Publication is blocked while a stay exists, unless the item was reconfirmed on
            // reconsideration.
            if (item.HoldReference.Length == 0 || item.Reconfirmed)
                body.Children.Add(Button(t("Евидентирај објава во гласник", "Record gazette publication"),
                    () => Publish(item)));
        }
        else if (item.ForwardedOn == null)
        {
            AddForm(body, t("Евидентирај доставување за надзор", "Record forwarding for oversight"), "forward", f =>
            {
                f.Date("date", t("Датум на доставување", "Date forwarded"));
                f.Text("reference", t("Доказ за доставување до надлежниот орган", "Evidence of delivery to the competent authority"), 300);
            }, item);
        }
    }

    /// <summary>
    /// For edit it reads the stored meeting, converted to local time, to pre-fill the fields. A new
    /// meeting asks for its number, and an edit does not. The action name decides whether Form
    /// sends the current meeting's id and version.
    /// </summary>
    void Schedule(bool edit)
    {
        // Converting to Skopje time means the date and HH:mm shown match what is typed back when
        // saving.
        DateTimeOffset? scheduled = edit ? TimeZoneInfo.ConvertTime(meeting.Scheduled, Skopje) : null;
        Form(t("Термин на седница", "Meeting schedule"), edit ? "reschedule" : "schedule", f =>
        {
            if (!edit)
                f.Number("number", t("Број на седница", "Meeting number"));
            f.Date("date", t("Датум на седница", "Meeting date"),
                scheduled?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            f.Text("time", t("Час во Кичево (ЧЧ:ММ)", "Local time in Kichevo (HH:MM)"), 5,
                scheduled?.ToString("HH:mm", CultureInfo.InvariantCulture));
            f.Text("venue", t("Место на седницата", "Meeting venue"), 300, edit ? meeting.Venue : null);
            f.Choice("kind", t("Вид на седница", "Meeting type"),
                [("regular", Kind("regular")), ("extraordinary", Kind("extraordinary"))],
                edit ? meeting.Kind : "regular");
            f.Text("callReference", t("Референца на актот за свикување", "Call document reference"), 300,
                edit ? meeting.CallReference : null);
            f.Choice("callSource", t("Основ за свикување", "Who initiated the meeting"),
                [("chair", CallSource("chair")), ("mayor", CallSource("mayor")), ("members", CallSource("members"))],
                edit ? meeting.CallSource : "chair");
            f.Date("requestedOn", t("Датум на барање од градоначалник или советници", "Date of mayoral or councillor request"),
                edit ? meeting.RequestedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
            // The field defaults to "0", because Number parses blank text with int.Parse and would
            // fail.
            f.Number("requestSupport", t("Број на советници кои поднеле барање", "Number of councillors requesting the meeting"),
                edit ? meeting.RequestSupport.ToString(CultureInfo.InvariantCulture) : "0");
            f.Text("reason", t("Вонредна седница: безбедносна причина или вонредни околности (чл. 29 од Статутот)",
                "Extraordinary meeting: safety reason or extraordinary circumstances (Statute art. 29)"), 600,
                edit ? meeting.Reason : null);
        });
    }

    /// <summary>
    /// A draft item and an amendment share one form. An amendment also collects its reason and a
    /// vote, which Form nests under "vote".
    /// </summary>
    void AddItem(bool amendment)
    {
        Form(t("Нова точка на дневен ред", "New agenda item"),
            amendment ? "agenda-add" : "add-item", f =>
        {
            f.Text("title", t("Наслов на македонски", "Title in Macedonian"), 300);
            f.Text("titleSq", t("Наслов на албански", "Title in Albanian"), 300);
            f.Choice("rule", t("Вид и потребно мнозинство", "Type and required majority"), [
                ("motion", t("Предлог · мнозинство од присутните, најмалку една третина од составот",
                             "Motion · majority present, at least one third of all seats")),
                ("regulation", t("Пропис · мнозинство од вкупниот состав", "Regulation · majority of all seats")),
                ("community", t("Пропис · двојно мнозинство по чл. 41 ст. 3", "Regulation · double majority under art. 41(3)"))],
                "regulation");
            f.Text("legalBasis", t("Правен основ и правило за гласање", "Legal basis and voting rule"), 600);
            f.Text("materialReference", t("Референца до предлогот, прилозите и мислењата", "Reference for the proposal, attachments and opinions"), 300);
            f.Text("finance", t("За пропис: извори и износ, или дека нема потреба од средства", "For a regulation: sources and amount, or state no funding is required"), 600);
            f.Text("textMk", t("За пропис: текст на македонски", "For a regulation: Macedonian text"), 16000, null, true);
            f.Text("textSq", t("За пропис: текст на албански", "For a regulation: Albanian text"), 16000, null, true);
            if (amendment)
            {
                f.Text("agendaReason", t("Предлагач и образложение на итноста", "Proposer and reasons for urgency"), 600);
                VoteFields(f, false);
            }
        }, null, amendment);
    }

    /// <summary>
    /// For "vote" on an item that is not a motion and not a reconsideration, the form also asks for
    /// amendment evidence and final texts. The community fields appear only for items with the
    /// double-majority rule.
    /// </summary>
    void VoteForm(string action, Item item)
    {
        Form(t("Евиденција на гласање во сала", "Record in-person vote"), action, f =>
        {
            if (action is "agenda-remove" or "agenda-move")
                f.Text("agendaReason", t("Предлагач и образложение", "Proposer and reasons"), 600);
            if (action == "agenda-move")
                f.Number("position", t("Нова позиција во дневниот ред", "New position on the agenda"));
            VoteFields(f, action == "vote" && item?.Rule == "community");
            if (action == "vote" && item != null && item.Rule != "motion" && item.ReviewsMeeting == null)
            {
                f.Text("amendmentReference", t("Ако има усвоени амандмани: референца за нивните гласања", "If amendments passed: evidence of the votes on them"), 300);
                f.Text("finalMk", t("Со амандмани: конечен македонски текст", "With amendments: final Macedonian text"), 16000, null, true);
                f.Text("finalSq", t("Со амандмани: конечен албански текст", "With amendments: final Albanian text"), 16000, null, true);
            }
        }, item, true);
    }

    /// <summary>
    /// The count fields default to "0" so they parse when left untouched. The present fields and
    /// the community fields have no default and must be filled in. Every key added here is listed
    /// in VoteKeys, so Form moves it into the nested vote object.
    /// </summary>
    void VoteFields(Editor f, bool community)
    {
        f.View.Children.Add(Label(t("Внесете го резултатот од спроведеното јавно гласање.",
            "Enter the result of the public vote already held."), 14));
        f.Choice("method", t("Начин на гласање", "Voting method"),
            [("hands", t("Кревање рака", "Show of hands")),
             ("roll-call", t("Поименично усно", "Oral roll call")),
             ("electronic", t("Електронско гласање во сала", "Electronic vote in the chamber"))], "hands");
        f.Number("present", t("Присутни при ова гласање", "Present for this vote"));
        f.Number("for", t("За", "For"), "0");
        f.Number("against", t("Против", "Against"), "0");
        f.Number("abstain", t("Воздржани", "Abstentions"), "0");
        f.Number("recused", t("Изземени поради судир на интереси", "Recused due to conflicts of interest"), "0");
        if (community)
        {
            f.Number("communityPresent", t("Присутни советници од немнозинските заедници", "Present councillors from non-majority communities"));
            f.Number("communityFor", t("Гласови „за“ од немнозинските заедници", "Votes in favour from non-majority communities"));
        }
        f.Text("reference", t("Записник / евиденција за присуство и гласање", "Minutes / attendance and vote evidence"), 300);
    }

    /// <summary>
    /// A reconfirmed item also asks for the court submission and the ministry notice references.
    /// </summary>
    void Publish(Item item)
    {
        Form(t("Објава во официјалниот службен гласник", "Official gazette publication"), "publish", f =>
        {
            f.View.Children.Add(Label(t("Внесете податоци од веќе објавеното издание на општината.",
                "Enter details from the municipality's already published issue."), 14));
            f.Text("issue", t("Број на гласник и страница", "Gazette issue and page"), 100);
            f.Text("gazetteUrl", t("Официјална HTTPS врска до изданието", "Official HTTPS link to the issue"), 600);
            f.Date("publishedOn", t("Датум на објава", "Publication date"));
            f.Date("effectiveOn", t("Посебен датум на стапување во сила, ако е применливо", "Special effective date, if applicable"));
            f.Text("effectiveBasis", t("Правен основ за посебен датум; празно за општиот рок", "Legal basis for special date; leave empty for the ordinary rule"), 600);
            if (item.Reconfirmed)
            {
                f.Text("courtReference", t("Иницијатива до Уставниот суд", "Submission to the Constitutional Court"), 300);
                f.Text("ministryNoticeReference", t("Известување до надлежното министерство", "Notice to the competent ministry"), 300);
            }
        }, item);
    }

    /// <summary>
    /// Loads only the first list page, then offers as targets the draft meetings other than the
    /// original. Choosing one loads that meeting, which replaces the meeting field, and then opens
    /// the review form. That form therefore saves against the target meeting's id and version and
    /// carries the original ids in Values.
    /// </summary>
    async Task ReviewAsync(Meeting original, Item item)
    {
        var meetings = await LoadListAsync(0);
        Reset(t("Повторно разгледување на запрениот пропис", "Reconsider the stayed regulation"));
        // Back re-renders from the record captured at the start, without reloading.
        page.Children.Add(Button(t("Назад", "Back"), () => RenderMeeting(original)));
        var targets = meetings.Meetings.Where(x => x.Status == "draft" && x.Id != original.Id).ToArray();
        if (targets.Length == 0)
            page.Children.Add(Label(t("Прво закажете нова седница во нацрт.", "First schedule a new draft meeting."), 14));
        foreach (var target in targets)
            page.Children.Add(Button(MeetingName(target.Number) + " · " + When(target.Scheduled),
                async () =>
                {
                    await LoadMeetingAsync(target.Id);
                    Form(t("Внеси повторно разгледување", "Add reconsideration"), "review-item", f =>
                    {
                        // Values are copied into every Read result, so these ids are sent
                        // alongside the typed fields.
                        f.Values["originalMeetingId"] = original.Id;
                        f.Values["originalItemId"] = item.Id;
                        f.Text("materialReference", t("Материјал со решението за запирање", "Materials with the stay decision"), 300);
                    });
                }, false));
    }

    /// <summary>
    /// A form with a single text field named "reference".
    /// </summary>
    void AddReference(StackPanel target, string title, string action, string label, Item item = null)
    {
        AddForm(target, title, action, f => f.Text("reference", label, 300), item);
    }

    /// <summary>
    /// Collects form fields into a panel and remembers how to read each one. Each add method
    /// appends its control to the view in call order and registers a reader under its key. Adding
    /// the same key twice throws ArgumentException from Dictionary.Add.
    /// </summary>
    sealed class Editor(StackPanel view)
    {
        readonly Dictionary<string, Func<object>> fields = [];
        internal StackPanel View => view;
        internal Dictionary<string, object> Values { get; } = [];
        internal void Text(string key, string label, int length,
                           string value = null, bool multiline = false)
        {
            var box = Box(label, length, value, multiline);
            // Text and date values are trimmed when read. Dates are sent as typed, with no parsing
            // here.
            fields.Add(key, () => box.Text.Trim());
        }
        internal void Date(string key, string label, string value = null)
        {
            var box = Box(label, 10, value, false);
            box.PlaceholderText = "YYYY-MM-DD";
            fields.Add(key, () => box.Text.Trim());
        }
        internal void Number(string key, string label, string value = null)
        {
            var box = Box(label, 5, value, false);
            // Parsing happens on Read, so a bad number throws at Save time, inside RunAsync. The
            // "0" defaults used elsewhere exist because blank text would fail here.
            fields.Add(key, () => int.Parse(box.Text, CultureInfo.InvariantCulture));
        }
        internal void Choice(string key, string label,
                             (string Id, string Name)[] choices, string selected)
        {
            var combo = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var (id, name) in choices)
                combo.Items.Add(new ComboBoxItem { Tag = id, Content = name });
            // If selected matches no id, FindIndex returns -1, which leaves the box empty, and the
            // reader then returns null.
            combo.SelectedIndex = Array.FindIndex(choices, x => x.Id == selected);
            view.Children.Add(combo);
            fields.Add(key, () => (combo.SelectedItem as ComboBoxItem)?.Tag);
        }
        TextBox Box(string label, int length, string value, bool multiline)
        {
            var box = new TextBox
            {
                Header = label, MaxLength = length, Text = value ?? "",
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multiline ? 130 : 0
            };
            view.Children.Add(box);
            return box;
        }
        /// <summary>
        /// Starts from a copy of Values and then adds each field. A key present in both throws.
        /// </summary>
        internal Dictionary<string, object> Read()
        {
            var result = new Dictionary<string, object>(Values);
            foreach (var (key, read) in fields)
                result.Add(key, read());
            return result;
        }
    }

    void AddForm(StackPanel target, string title, string action,
                 Action<Editor> configure, Item item = null)
    {
        target.Children.Add(Button(title, () => Form(title, action, configure, item)));
    }

    /// <summary>
    /// Rebuilds the page as a form. It captures the meeting at build time (null for "schedule") and
    /// adds Save and Back buttons. Save builds the request from fixed keys plus the entered values
    /// and posts it as a write. The meeting in the response is then rendered, which clears the
    /// stale flag.
    /// </summary>
    void Form(string title, string action, Action<Editor> configure,
              Item item = null, bool vote = false)
    {
        // Captured when the form is built, so the save uses the version and id that the form was
        // filled from.
        var current = action == "schedule" ? null : meeting;
        Reset(title);
        var editor = new Editor(page);
        configure(editor);
        page.Children.Add(Button(t("Зачувај", "Save"),
            async () =>
            {
                // A fresh requestId is made on each click, and expectedVersion is 0 when there is
                // no meeting. Entered keys are added with Add, so they must not repeat these six
                // names.
                var data = new Dictionary<string, object>
                {
                    ["municipalityCode"] = Municipality,
                    ["action"] = action,
                    ["requestId"] = Guid.NewGuid(),
                    ["expectedVersion"] = current?.Version ?? 0L,
                    ["meetingId"] = current?.Id,
                    ["itemId"] = item?.Id
                };
                var entered = editor.Read();
                // For vote forms, keys listed in VoteKeys (including "reference") go into a nested
                // "vote" object and all other keys stay at the top level. For example,
                // agendaReason stays at the top level while present goes into vote.
                if (vote)
                {
                    var votes = new Dictionary<string, object>();
                    foreach (var (key, value) in entered)
                        if (Array.IndexOf(VoteKeys, key) >= 0) votes.Add(key, value);
                        else data.Add(key, value);
                    data["vote"] = votes;
                }
                else foreach (var (key, value) in entered) data.Add(key, value);
                var result = await send("dalmetix.council.change", data, token);
                ShowMeeting(result);
            }, true));
        // Marked as not a write, so it works while a refresh is pending. It reloads the list for a
        // new meeting and the meeting otherwise.
        page.Children.Add(Button(t("Назад / освежи", "Back / refresh"), async () =>
        {
            if (current == null) await ListAsync(pageIndex);
            else await LoadMeetingAsync(current.Id);
        }, false));
    }

    /// <summary>
    /// Does nothing when there is no due date. The check compares the completion date when there is
    /// one, and otherwise today's date in Skopje. A step done on the deadline day is not overdue,
    /// and a late step stays flagged after completion. For example, due on day 10 and completed on
    /// day 11 shows Overdue.
    /// </summary>
    void Deadline(StackPanel target, string label, DateOnly? due, DateOnly? completed)
    {
        if (due is not { } deadline) return;
        var reference = completed ?? DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Skopje).DateTime);
        target.Children.Add(Label(
            $"{label} · {deadline:yyyy-MM-dd}" +
            (reference > deadline ? t(" · Пречекорен", " · Overdue") : "")));
    }

    static void Note(StackPanel target, string heading, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            target.Children.Add(Label(heading + "\n" + value));
    }
    string MeetingName(int number) => t($"Седница бр. {number}", $"Meeting no. {number}");
    static string When(DateTimeOffset date) =>
        TimeZoneInfo.ConvertTime(date, Skopje).ToString("dd.MM.yyyy HH:mm");
    string Kind(string kind) => kind == "regular"
        ? t("Редовна", "Regular") : t("Вонредна", "Extraordinary");
    string CallSource(string source) => source switch
    {
        "mayor" => t("Барање од градоначалникот (редовна седница)", "Mayor's request (regular meeting)"),
        "members" => t("Барање од советници", "Councillors' request"),
        _ => t("Иницијатива на претседателот", "Chair's initiative")
    };
    string State(string state) => state switch
    {
        "draft" => t("Нацрт", "Draft"),
        "called" => t("Свикана", "Called"),
        "open" => t("Во тек", "In progress"),
        "closed" => t("Завршена", "Closed"),
        "no-quorum" => t("Без кворум", "No quorum"),
        "interrupted" => t("Прекината по губење кворум", "Interrupted after losing quorum"),
        "cancelled" => t("Откажана", "Cancelled"),
        "opening-rejected" => t("Воведното гласање не е усвоено", "Opening vote did not pass"),
        _ => t("Непозната состојба", "Unknown state")
    };
    string Result(bool adopted) => adopted ? t("Усвоено", "Adopted") : t("Не е усвоено", "Not adopted");
    string AgendaChange(string action) => action switch
    {
        "agenda-add" => t("Дополнување", "Add item"),
        "agenda-remove" => t("Симнување точка", "Remove item"),
        _ => t("Промена на редослед", "Move item")
    };
    /// <summary>
    /// The community line is added only when CommunityPresent is above zero. The vote reference
    /// always ends the text.
    /// </summary>
    string VoteSummary(Vote vote) => t(
        $"Присутни {vote.Present} · За {vote.For} · Против {vote.Against} · Воздржани {vote.Abstain} · Изземени {vote.Recused}",
        $"Present {vote.Present} · For {vote.For} · Against {vote.Against} · Abstained {vote.Abstain} · Recused {vote.Recused}") +
        (vote.CommunityPresent > 0 ? "\n" + t(
            $"Немнозински заедници: {vote.CommunityFor} за од {vote.CommunityPresent} присутни",
            $"Non-majority communities: {vote.CommunityFor} for out of {vote.CommunityPresent} present") : "") +
        "\n" + vote.Reference;
    static TextBlock Label(string value, int size = 14) =>
        new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    /// <summary>
    /// Keys that Form moves into the nested vote payload.
    /// </summary>
    static readonly string[] VoteKeys = ["present", "for", "against", "abstain", "recused",
        "communityPresent", "communityFor", "method", "reference"];
    /// <summary>
    /// Every click goes through RunAsync, so the busy guard, the stale check for writes and the
    /// error display apply to all of these buttons.
    /// </summary>
    Button Button(string label, Func<Task> action, bool write = false)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += async (_, _) => await RunAsync(action, write);
        return button;
    }
    /// <summary>
    /// Wraps a synchronous action, such as opening a form, in a completed task. It is never treated
    /// as a write.
    /// </summary>
    Button Button(string label, Action action) => Button(label, () => { action(); return Task.CompletedTask; });

    /// <summary>
    /// HasNext decides whether an Older button is shown.
    /// </summary>
    sealed record MeetingList(Row[] Meetings, bool HasNext);
    sealed record Row(Guid Id, int Number, DateTimeOffset Scheduled, string Status);
    /// <summary>
    /// Deserialised from detail and change responses. Version is sent back as expectedVersion, and
    /// Status selects both the displayed state and the chair actions.
    /// </summary>
    sealed record Meeting(Guid Id, long Version, int Number, DateTimeOffset Scheduled,
        string Venue, string Kind, string Reason, string CallReference, string CallSource,
        DateOnly? RequestedOn, int RequestSupport, string Status,
        string NoticeReference, DateOnly? NoticeDate,
        string InvitationReference, DateOnly? InvitationDate, Vote OpeningVote,
        string QuorumReference, string CancellationReference, string MinutesReference,
        string SignedMinutesReference, Item[] Items, AgendaDecision[] AgendaDecisions);
    sealed record AgendaDecision(string Action, string Title, string Reason, Vote Vote, bool Adopted);
    sealed record Vote(int Present, int For, int Against, int Abstain, int Recused,
        int CommunityPresent, int CommunityFor, string Reference);
    /// <summary>
    /// A null ReviewsMeeting marks an ordinary item. A non-null one marks a reconsideration, which
    /// gets no delivery or ordinary publication deadline. HoldReference is compared by Length, so
    /// these calls assume it is a string and not null.
    /// </summary>
    sealed record Item(Guid Id, string Title, string TitleSq, string Rule, string LegalBasis,
        string MaterialReference, string AmendmentReference, string Finance,
        string TextMk, string TextSq, Guid? ReviewsMeeting, bool RemovedFromAgenda, Vote Vote,
        bool Adopted, DateOnly? AdoptedOn, string SignedReference, DateOnly? DeliveredOn,
        string DeliveryReference, DateOnly? ReceivedOn, string ReceiptReference,
        string HoldReference, DateOnly? HoldDecidedOn, DateOnly? HoldPublishedOn,
        string HoldNoticeReference, bool Reconfirmed, DateOnly? ReviewedOn, string ReviewReference,
        string Issue, string GazetteUrl, DateOnly? PublishedOn, DateOnly? EffectiveOn,
        string EffectiveBasis, string OversightReference, DateOnly? ForwardedOn);
}
