/*
 * Builds the street list of the municipal directory panel. It reads the streets, then rebuilds the
 * body with an action row, a column header and one card per street, whose edit and delete buttons
 * call back into the panel.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using DalmeTix.Services;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
    private async Task LoadStreetsAsync()
    {
        var items = await ReadStreetsAsync("resident");
        // A panel closed during the read never touches the list.
        if (lifetime.IsCancellationRequested) return;
        // Clearing happens only after the read finishes, so the previous list stays visible while
        // streets load.
        body.Children.Clear();
        var actions = Row(body);
        var add = new Button { Content = T("Додај улица", "Add street") };
        // The editor opens through RunAsync, so a failed read shows in the status line rather than
        // escaping the event handler.
        add.Click += (_,_) => _ = RunAsync(() => EditStreetAsync(add));
        actions.Children.Add(add);
        Button(actions,T("Освежи","Refresh"),LoadAsync);
        body.Children.Add(new Border { Padding=new(12,2,12,2), Child=DirectoryCardColumns(new[]{T("Назив","Name"),T("Жители","Residents"),T("Домаќинства","Households"),T("Фирми","Companies"),T("Предмети","Cases"),T("Должи","Outstanding")}, true) });
        if (items.Length == 0) body.Children.Add(new TextBlock { Text=T("Сè уште нема внесени улици.","No streets have been added yet.") });
        foreach (var street in items)
        {
            var title = street.Name + " · " + street.Settlement;
            // Only the title column comes from the street record; the five count columns are
            // filled with dashes.
            var content = DirectoryCardColumns(new[]{title,"—","—","—","—","—"}, false);
            // The tooltip sits on the first cell, the title, so the full street and settlement
            // text can be read there.
            ToolTipService.SetToolTip(content.Children[0], title);
            // Edit runs through RunAsync like the add button, with the card's button and the
            // captured street; delete gets the same title text.
            body.Children.Add(DirectoryCard(content, T("Уреди улица","Edit street"),T("Избриши улица","Delete street"),b=>_=RunAsync(()=>EditStreetAsync(b, street)),()=>DeleteStreetAsync(street, title), false, false));
        }
    }
}
