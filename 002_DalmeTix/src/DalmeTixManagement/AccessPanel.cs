/*
 * Builds a WinUI panel for managing DalmeTix access in one of two modes. In administrator mode it
 * lists municipalities and lets the operator assign, register, edit credentials for, or revoke a
 * mayor, and manage the council chair mandate of one hard-coded municipality. Otherwise it lists
 * one municipality's staff and lets the user assign, register, edit or deactivate members. Every
 * server call goes through the injected transport with an action name, a body and the token stored
 * by OpenAsync. Button and card actions run through Run, which keeps one busy flag and blocks
 * further writes after a failed write until a refresh succeeds. Each screen replaces the whole
 * View through Clear, and most writes end in RefreshAsync, which reloads data and rebuilds the
 * list.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace DalmeTixManagement;

/// <summary>
/// translate is always called with a Macedonian text first and an English text second. transport
/// receives an action name, a body and a token, and returns the JSON root. administrator selects
/// the mode. municipalityCode is the starting municipality. When showMunicipalities is supplied,
/// the municipality list is pushed to it instead of being shown in an in-panel ComboBox, and that
/// choice also changes button alignment and date input.
/// </summary>
internal sealed class AccessPanel(Func<string,string,string> translate,Func<string,object?,CancellationToken,Task<JsonElement>> transport,bool administrator,string? municipalityCode=null,Action<(string Code,string Name)[],string?>? showMunicipalities=null)
{
    /// <summary>
    /// Root container of the panel. Every screen clears and refills its children, so only one
    /// screen is visible at a time.
    /// </summary>
    internal StackPanel View{get;}=new(){Spacing=12,Padding=new(14)};
    private readonly Func<string,string,string> t=translate;
    private readonly Func<string,object?,CancellationToken,Task<JsonElement>> send=transport;
    private readonly bool owner=administrator;
    private readonly Action<(string Code,string Name)[],string?>? showMunicipalities=showMunicipalities;
    /// <summary>
    /// Current municipality. In administrator mode RefreshAsync, SelectMunicipality and the combo
    /// boxes reassign it. In staff mode it comes only from the constructor and is sent with every
    /// staff call.
    /// </summary>
    private string?code=municipalityCode;
    /// <summary>
    /// Shared status line. Clear adds it back as the second child of every screen, so errors
    /// written by Run remain visible after a rebuild.
    /// </summary>
    private readonly TextBlock message=new(){TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Set by OpenAsync. It is used by every send and by Run's cancellation filter, so calls made
    /// before OpenAsync use the default token.
    /// </summary>
    private CancellationToken token;
    /// <summary>
    /// busy guards Run against re-entry. mustRefresh is set by a failed write and cleared by a
    /// successful refresh or council context load. showInactiveStaff survives rebuilds of the staff
    /// list.
    /// </summary>
    private bool busy,mustRefresh,showInactiveStaff;
    /// <summary>
    /// Filled only in administrator mode. The members array below is filled only in staff mode.
    /// </summary>
    private City[]cities=[];
    private Member[]members=[];
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so the server's JSON
    /// maps onto the positional records at the end of the class.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Value is what the server receives, and Mk/En are what the user sees. Editor maps ComboBox
    /// indexes to this array in both directions, so the array order is the order of the department
    /// picker.
    /// </summary>
    internal static readonly (string Value,string Mk,string En)[]Departments=[
        ("office","Кабинет","Mayor's office"),("legal","Правен сектор","Legal affairs"),("education","Образование","Education"),("finance","Финансии","Finance"),
        ("planning","Урбанизам","Urban planning"),("services","Комунално","Municipal services"),("inspection","Инспекторат","Inspectorate"),("hr","Човечки ресурси","Human resources"),
        ("audit","Ревизија","Audit"),("fire","Противпожарна","Fire service")
    ];
    /// <summary>
    /// Called from the external municipality selector. It returns false in staff mode, while an
    /// action runs, or for a code not among the loaded cities. The list is rebuilt only when the
    /// code actually changes, so re-selecting the current code returns true and does nothing else.
    /// </summary>
    internal bool SelectMunicipality(string municipalityCode)
    {
        if(!owner||busy||!cities.Any(city=>city.Code==municipalityCode))return false;
        if(code!=municipalityCode){code=municipalityCode;ListView();}
        return true;
    }
    /// <summary>
    /// Polls every 50 ms until any running action finishes. Task.Delay throws if ct is cancelled
    /// during the wait.
    /// </summary>
    internal async Task OpenAsync(CancellationToken ct)
    {
        while(busy)await Task.Delay(50,ct);
        // Covers cancellation that arrives after the wait loop ends but before the token is
        // stored.
        ct.ThrowIfCancellationRequested();
        token=ct;
        // With an external selector, an empty panel first gets a header and a Refresh button so
        // something is shown while the first load runs.
        if(showMunicipalities is not null&&View.Children.Count==0)
        {
            Clear(t("DalmeTix · Градоначалници","DalmeTix · Mayors"));
            View.Children.Add(Button(t("Освежи","Refresh"),RefreshAsync));
        }
        // Runs as a non-write action, so a failed refresh shows a message instead of throwing and
        // does not set mustRefresh.
        await Run(RefreshAsync);
    }
    private TextBlock Text(string text,int size=14)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Wires the click to Run. write marks actions that change server state, which makes them
    /// subject to the mustRefresh block.
    /// </summary>
    private Button Button(string label,Func<Task>action,bool write=false)
    {
        var button=new Button{Content=label,HorizontalAlignment=showMunicipalities is not null?HorizontalAlignment.Left:HorizontalAlignment.Stretch};
        button.Click+=async(_,_)=>await Run(action,write);
        return button;
    }
    /// <summary>
    /// Executes one UI action at a time, shows progress and maps failures to localized messages.
    /// </summary>
    private async Task Run(Func<Task>action,bool write=false)
    {
        // A second click during an action is dropped silently.
        if(busy)return;
        // After a failed write the server may already have committed the request, so the cached
        // versions can be stale. Further writes are refused until RefreshAsync clears the flag.
        if(write&&mustRefresh)
        {
            message.Text=t("Освежете ја состојбата пред нов обид.","Refresh the state before trying again.");
            return;
        }
        // Turning off hit testing stops clicks anywhere in the panel while the action runs.
        busy=true;View.IsHitTestVisible=false;message.Text=t("Се обработува...","Working...");
        // Cancellation is swallowed silently only when the stored token was cancelled. Any other
        // exception, including cancellation from another source, reaches the general handler.
        try{await action();}
        catch(OperationCanceledException)when(token.IsCancellationRequested){}
        catch(Exception error)
        {
            // Only failed writes set the flag. A failed refresh leaves it as it was.
            if(write)mustRefresh=true;
            message.Text=Error(error.Message)+(write?t(" Освежете пред повторен обид; барањето можеби е веќе запишано."," Refresh before retrying; the request may already be committed."):"");
        }
        finally{busy=false;View.IsHitTestVisible=true;}
    }
    /// <summary>
    /// Maps the exception message as a server error code to localized text. Any unmapped message,
    /// including transport or network errors, becomes the generic connection/data hint, so raw
    /// exception text is never shown.
    /// </summary>
    private string Error(string value)=>value switch
    {
        "dalmetix-access-changed"=>t("Пристапот е изменет од друг оператор.","Access was changed by another operator."),
        "dalmetix-mayor-required" or "dalmetix-manager-required"=>t("Немате право да управувате со оваа општина.","You cannot administer this municipality."),
        "dalmetix-user-not-found"=>t("DalmeTix корисникот не постои во оваа општина. Регистрирајте нов корисник.","The DalmeTix user does not exist in this municipality. Register a new user."),
        "user-already-exists"=>t("Корисничкото име во оваа општина или е-поштата веќе постои.","The username in this municipality or the email already exists."),
        "dalmetix-invalid-username"=>t("Внесете само кратко име: латинични букви, цифри, точка, долна црта или цртичка; без dalmetix_ префикс.","Enter only a short name: Latin letters, digits, dot, underscore or hyphen; without the dalmetix_ prefix."),
        "dalmetix-target-forbidden"=>t("Не може да го менувате сопствениот пристап или пристапот на градоначалникот.","You cannot change your own access or the mayor's access."),
        "council-invalid-mandate" or "council-invalid"=>t("Проверете ги датумите, составот и бројот на актот.","Check dates, council size and the appointment document."),
        "council-incompatible-access"=>t("Сметката веќе има неспоив активен пристап во Кичево.","This account already has incompatible active access in Kichevo."),
        "council-stale" or "council-duplicate"=>t("Мандатот е променет. Освежете пред повторен обид.","The mandate has changed. Refresh before trying again."),
        "dalmetix-invalid-data" or "dalmetix-invalid-role"=>t("Проверете ги внесените полиња, улогата и секторот.","Check the entered fields, role and department."),
        "dalmetix-staff-invalid-password"=>t("Новата лозинка треба да има од 8 до 256 знаци.","The new password must have 8 to 256 characters."),
        _=>t("Барањето не успеа. Проверете ја врската и внесените податоци.","The request failed. Check the connection and entered data.")
    };

    /// <summary>
    /// Administrator mode reloads all municipalities. Staff mode reloads the current municipality's
    /// members. A missing property makes GetProperty throw, which Run reports as the generic error.
    /// </summary>
    private async Task RefreshAsync()
    {
        if(owner)
        {
            var root=await send("admin.dalmetix.context",new{},token);
            cities=JsonSerializer.Deserialize<City[]>(root.GetProperty("municipalities"),Json)??[];
            // Keeps the current code if it is still listed. Otherwise it falls back to the first
            // city, or to null when there are none. For example, if the selected code disappears
            // from a new list of three cities, code becomes the first of the three.
            code=cities.Any(x=>x.Code==code)?code:cities.FirstOrDefault()?.Code;
        }
        else
        {
            var root=await send("dalmetix.staff.list",new{municipalityCode=code},token);
            members=JsonSerializer.Deserialize<Member[]>(root.GetProperty("members"),Json)??[];
        }
        // A successful reload makes the cached versions current again, so writes are allowed once
        // more.
        mustRefresh=false;ListView();message.Text="";
        // Sends (code, label) pairs plus the selected code, so the external selector can mirror
        // the fallback chosen above.
        if(owner)showMunicipalities?.Invoke(cities.Select(city=>(city.Code,CityLabel(city))).ToArray(),code);
    }
    /// <summary>
    /// Every screen starts with a title followed by the shared message line.
    /// </summary>
    private void Clear(string title){message.Text="";View.Children.Clear();View.Children.Add(Text(title,21));View.Children.Add(message);}
    private string CityLabel(City city)=>t(city.NameMk,city.NameEn)+" · "+city.Code;
    /// <summary>
    /// Rebuilds the main screen for the current mode from cached data only. No server call happens
    /// here.
    /// </summary>
    private void ListView()
    {
        Clear(owner?t("DalmeTix · Градоначалници","DalmeTix · Mayors"):t("Вработени во општината","Municipal staff"));
        if(owner)
        {
            View.Children.Add(Button(t("Освежи","Refresh"),RefreshAsync));
            if(showMunicipalities is null)
            {
                var combo=new ComboBox{Header=t("Општина","Municipality"),HorizontalAlignment=HorizontalAlignment.Stretch};
                foreach(var c in cities)combo.Items.Add(new ComboBoxItem{Content=CityLabel(c),Tag=c.Code});
                // FindIndex gives -1 when code is null or missing, which leaves the combo with no
                // selection.
                combo.SelectedIndex=Array.FindIndex(cities,x=>x.Code==code);
                // Selecting a municipality only switches code and redraws from the already loaded
                // cities. The redraw replaces this combo with a new one.
                combo.SelectionChanged+=(_,_)=>{if(combo.SelectedItem is ComboBoxItem item){code=(string?)item.Tag;ListView();}};
                View.Children.Add(combo);
            }
            else
            {
                var city=cities.FirstOrDefault(x=>x.Code==code);
                if(city is not null)View.Children.Add(Text(CityLabel(city),17));
            }
            // With no municipalities the screen stops after the header, Refresh button and
            // selector.
            if(code is null)return;
            var mayor=cities.FirstOrDefault(x=>x.Code==code)?.Mayor;
            // A mayor entry without UserId counts as no mayor assigned.
            View.Children.Add(mayor?.UserId is null?Text(t("Нема доделен градоначалник.","No mayor assigned.")):Text($"{t("Градоначалник","Mayor")}: {mayor.Name} {mayor.Surname} · {mayor.Username}"));
            if(mayor?.UserId is not null)
            {
                var assignedMandate=mayor.Mandate;
                // An open-ended mandate has a null To, which interpolates as empty text after the
                // dash.
                View.Children.Add(assignedMandate is null?Text(t("Мандатот чека документирање.","The mandate awaits documentation.")):Text($"{t("Мандат","Mandate")} · {assignedMandate.Period.From:yyyy-MM-dd} – {assignedMandate.Period.To:yyyy-MM-dd}\n{assignedMandate.Act.Issuer} · {assignedMandate.Act.Number} · {assignedMandate.Act.ArchiveReference}"));
                // Passing currentMayor makes Editor pre-fill and lock the username and disable
                // municipality selection.
                if(assignedMandate is null)View.Children.Add(Button(t("Евидентирај мандат за тековниот градоначалник","Record mandate for the current mayor"),()=>{Editor(false,currentMayor:mayor);return Task.CompletedTask;}));
            }
            View.Children.Add(Button(t("Додели постоен DalmeTix корисник","Assign existing DalmeTix user"),()=>{Editor(false);return Task.CompletedTask;}));
            View.Children.Add(Button(t("Регистрирај нов градоначалник","Register new mayor"),()=>{Editor(true);return Task.CompletedTask;}));
            // Credential editing is offered only when an external selector is in use.
            if(showMunicipalities is not null&&mayor?.UserId is not null)View.Children.Add(Button(t("Промени корисничко име или лозинка","Change username or password"),()=>{EditMayorCredentials(mayor);return Task.CompletedTask;}));
            if(mayor?.UserId is not null)View.Children.Add(Button(t("Отповикај градоначалник","Revoke mayor"),()=>{ConfirmRevoke(mayor);return Task.CompletedTask;}));
            // The council button appears only for this municipality code. CouncilMandateAsync and
            // its editor use the same code.
            if(code=="MK-307")View.Children.Add(Button(t("Кичево · Претседател на Совет","Kichevo · Council chair"),CouncilMandateAsync));
        }
        else
        {
            var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
            actions.Children.Add(Button(t("Освежи","Refresh"),RefreshAsync));
            actions.Children.Add(Button(t("Додели пристап на DalmeTix корисник","Assign access to DalmeTix user"),()=>{Editor(false);return Task.CompletedTask;}));
            actions.Children.Add(Button(t("Регистрирај нов вработен","Register new staff member"),()=>{Editor(true);return Task.CompletedTask;}));
            var staffPanel=new StackPanel{Spacing=8};
            // Re-renders only staffPanel, so toggling the inactive checkbox neither rebuilds the
            // action row nor resets the checkbox.
            void refreshStaff()
            {
                staffPanel.Children.Clear();
                var visible=members.Where(member=>member.Active||showInactiveStaff).ToArray();
                if(visible.Length==0)
                {
                    // Distinguishes an empty staff list from one whose members are all inactive
                    // and hidden.
                    staffPanel.Children.Add(Text(members.Length==0?t("Нема регистрирани вработени.","No staff members registered."):t("Нема активни вработени.","No active staff members."),14));
                    return;
                }
                // The header uses the same StaffColumns widths and StaffRow shell as each card, so
                // header text lines up with card columns. Its 80 px action column stays empty.
                staffPanel.Children.Add(StaffRow(StaffColumns(t("Име и презиме","Full name"),t("Корисничко име","Username"),t("Улога","Role"),t("Сектор","Department"),t("Статус","Status"))));
                foreach(var member in visible)staffPanel.Children.Add(StaffCard(member));
            }
            // The checkbox exists only when at least one member is inactive.
            if(members.Any(member=>!member.Active))
            {
                var inactive=new CheckBox{Content=t("Прикажи неактивни","Show inactive"),IsChecked=showInactiveStaff};
                // An indeterminate or null IsChecked counts as unchecked.
                inactive.Click+=(_,_)=>{showInactiveStaff=inactive.IsChecked.GetValueOrDefault();refreshStaff();};
                actions.Children.Add(inactive);
            }
            View.Children.Add(actions);
            View.Children.Add(staffPanel);
            refreshStaff();
        }
    }
    // Localized headers are allocated proportionally in both languages.
    private Grid StaffColumns(params string[] values)
    {
        // Star widths 2, 1.3, 1, 1.3 and 1 sum to 6.6, so the name column gets 2/6.6, about 30% of
        // the width left after spacing. The other columns get the rest in proportion.
        var grid=new Grid{ColumnSpacing=12,Margin=new(12,0,12,0)};
        double[]widths=[2,1.3,1,1.3,1];
        for(int i=0;i<values.Length;i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new(widths[i],GridUnitType.Star)});
            // Text is kept on one line and cut with an ellipsis. The tooltip below still shows the
            // full value.
            var text=Text(values[i],14);text.TextWrapping=TextWrapping.NoWrap;text.TextTrimming=TextTrimming.CharacterEllipsis;text.VerticalAlignment=VerticalAlignment.Center;
            ToolTipService.SetToolTip(text,values[i]);
            Grid.SetColumn(text,i);grid.Children.Add(text);
        }
        return grid;
    }
    /// <summary>
    /// Column 0 stretches for the content, and the fixed 80 px column 1 is where StaffCard places
    /// its action buttons.
    /// </summary>
    private static Grid StaffRow(UIElement content)
    {
        var shell=new Grid{ColumnSpacing=8};
        shell.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
        shell.ColumnDefinitions.Add(new ColumnDefinition{Width=new(80)});
        shell.Children.Add(content);
        return shell;
    }
    private Grid StaffCard(Member member)
    {
        // FirstOrDefault on the tuple array returns a default tuple with null strings for an
        // unknown department, which the ?? "" below turns into an empty cell.
        var department=Departments.FirstOrDefault(item=>item.Value==member.Department);
        // Null name parts concatenate as empty strings, and Trim removes the leftover space. For
        // example, a null Name with Surname "Petrov" gives "Petrov".
        var full=(member.Name+" "+member.Surname).Trim();
        // With zero padding and border the columns inside the card line up with the header row.
        // IsTabStop lets the card take keyboard focus for the Enter handler.
        var card=new Button{Content=StaffColumns(full,member.Username,Role(member.Role),t(department.Mk??"",department.En??""),t(member.Active?"Активен":"Неактивен",member.Active?"Active":"Inactive")),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch,MinHeight=44,Padding=new(0),BorderThickness=new(0),IsTabStop=true,IsDoubleTapEnabled=true,UseSystemFocusVisuals=true};
        // Screen readers get the full name and username, because the visual content is a grid
        // rather than text.
        AutomationProperties.SetName(card,full+" · "+member.Username);
        // Native card input avoids child controls swallowing double-tap before it becomes an edit action.
        card.AddHandler(UIElement.DoubleTappedEvent,new DoubleTappedEventHandler(async(_,args)=>{args.Handled=true;await Run(()=>{Editor(false,member);return Task.CompletedTask;});}),true);
        // Enter opens the same editor as a double-tap on the card. Both go through Run, so they
        // are ignored while an action is in progress.
        card.KeyDown+=async(_,args)=>{if(args.Key==Windows.System.VirtualKey.Enter){args.Handled=true;await Run(()=>{Editor(false,member);return Task.CompletedTask;});}};
        var shell=StaffRow(card);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,VerticalAlignment=VerticalAlignment.Center};
        actions.Children.Add(StaffAction("\uE70F",t("Уреди вработен","Edit staff member"),()=>{Editor(false,member);return Task.CompletedTask;}));
        // Removal is a write, so it is blocked after a failed write. It is disabled for members
        // who are already inactive.
        var remove=StaffAction("\uE74D",t("Отстрани од активните вработени","Remove from active staff"),()=>RemoveStaffAsync(member),true);
        remove.IsEnabled=member.Active;actions.Children.Add(remove);
        Grid.SetColumn(actions,1);shell.Children.Add(actions);
        return shell;
    }
    /// <summary>
    /// Reuses Button for the Run wiring, then replaces the content with an icon. The label is
    /// therefore exposed only through the tooltip and the automation name.
    /// </summary>
    private Button StaffAction(string glyph,string label,Func<Task>action,bool write=false)
    {
        var button=Button(label,action,write);
        button.Content=new FontIcon{Glyph=glyph,FontSize=16};
        button.MinWidth=0;button.Width=36;button.Height=36;button.Padding=new(0);
        ToolTipService.SetToolTip(button,label);AutomationProperties.SetName(button,label);
        return button;
    }
    /// <summary>
    /// Asks for confirmation first. The dialog's default button is Close, so pressing Enter
    /// cancels. Cancelling clears the Working text that Run set.
    /// </summary>
    private async Task RemoveStaffAsync(Member member)
    {
        var result=await new ContentDialog{XamlRoot=View.XamlRoot,Title=t("Отстрани од активните вработени","Remove from active staff"),Content=t($"Да се исклучи општинскиот пристап за {member.Name} {member.Surname} ({member.Username})?",$"Disable municipal access for {member.Name} {member.Surname} ({member.Username})?"),PrimaryButtonText=t("Отстрани","Remove"),CloseButtonText=t("Откажи","Cancel"),DefaultButton=ContentDialogButton.Close}.ShowAsync();
        if(result!=ContentDialogResult.Primary)
        {
            message.Text="";
            return;
        }
        // Deactivates by sending the member's current role and department unchanged with
        // active=false. The loaded Version goes as expectedVersion, and a fresh requestId is
        // created for each attempt.
        await send("dalmetix.staff.update",new{municipalityCode=code,username=member.Username,role=member.Role,department=member.Department,active=false,expectedVersion=member.Version,requestId=Guid.NewGuid()},token);
        await RefreshAsync();
    }
    /// <summary>
    /// Loads the council mandate and draws its overview screen. A successful load counts as fresh
    /// state, so it also clears mustRefresh.
    /// </summary>
    private async Task CouncilMandateAsync()
    {
        var root=await send("admin.dalmetix.council.context",new{municipalityCode="MK-307"},token);
        // A JSON null mandate deserializes to null, leaving only the assign, register and back
        // actions.
        var mandate=JsonSerializer.Deserialize<Mandate>(root.GetProperty("mandate"),Json);mustRefresh=false;
        Clear(t("Кичево · Мандат за пристап до Советот","Kichevo · Council access mandate"));
        View.Children.Add(Text(t("Доделете пристап врз основа на актот за избор на претседател на Советот.","Grant access based on the decision appointing the council chair.")));
        if(mandate?.ChairId is not null)View.Children.Add(Text($"{mandate.Username} · {mandate.Starts} – {mandate.Ends}\n{mandate.Reference}"));
        View.Children.Add(Button(t("Додели на постојна сметка","Assign an existing account"),()=>{CouncilMandateEditor(mandate,false,false);return Task.CompletedTask;}));
        View.Children.Add(Button(t("Регистрирај сметка и додели пристап","Register an account and assign access"),()=>{CouncilMandateEditor(mandate,true,false);return Task.CompletedTask;}));
        // Revocation is offered only when a chair is currently recorded.
        if(mandate?.ChairId is not null)View.Children.Add(Button(t("Укини го пристапот до Советот","Revoke council access"),()=>{CouncilMandateEditor(mandate,false,true);return Task.CompletedTask;}));
        View.Children.Add(Button(t("Назад","Back"),RefreshAsync));
    }
    /// <summary>
    /// Revoke shows only the reference field. Assign adds username, dates, seats and term
    /// reference. Register also adds name, email and password. Controls that are not shown stay
    /// null and are sent as null, or as 0 for seats.
    /// </summary>
    private void CouncilMandateEditor(Mandate? mandate,bool register,bool revoke)
    {
        Clear(revoke?t("Укинување пристап до Советот","Revoke council access"):t("Доделување пристап за претседател на Советот","Grant council chair access"));
        TextBox? username=null,starts=null,ends=null,seats=null,first=null,last=null,email=null;PasswordBox?password=null;
        if(!revoke)
        {
            var city=cities.First(x=>x.Code=="MK-307");
            // The current chair's username is pre-filled only when assigning an existing account.
            username=Field(t("Кратко корисничко име","Short username"),city.UsernameMaxLength,register?null:mandate?.Username);
            if(register)
            {
                first=Field(t("Име","First name"),45);
                last=Field(t("Презиме","Last name"),45);
                email=Field(t("Е-пошта","Email"),60);
                password=new PasswordBox{Header=t("Привремена лозинка (најмалку 8 знаци)","Temporary password (at least 8 characters)"),MaxLength=256};
                View.Children.Add(password);
            }
            starts=Field(t("Почеток (ГГГГ-ММ-ДД)","Starts (YYYY-MM-DD)"),10,mandate?.ChairId is null?null:mandate.Starts);
            ends=Field(t("Истек (ГГГГ-ММ-ДД)","Ends (YYYY-MM-DD)"),10,mandate?.ChairId is null?null:mandate.Ends);
            // When no chair is recorded, the seat count starts at 19. Otherwise it shows the
            // stored value, formatted invariantly.
            seats=Field(t("Вкупен број места според актот за состав","Total seats according to the council composition record"),2,mandate?.ChairId is null?"19":mandate.Seats.ToString(CultureInfo.InvariantCulture));
        }
        // The appointment reference is pre-filled only when assigning to an already recorded
        // chair, never for register or revoke.
        var reference=Field(revoke?t("Акт или основ за укинување","Revocation document or reason"):t("Број на актот за избор на претседател","Reference of the chair's appointment decision"),300,register||revoke||mandate?.ChairId is null?null:mandate.Reference);
        var termReference=revoke?null:Field(t("Референца за составот и мандатот на Советот","Reference for the council composition and term"),300,mandate?.ChairId is null?null:mandate.TermReference);
        async Task Save()
        {
            // Only the seat count is checked on the client. The dates are sent as the typed text.
            if(!revoke&&!int.TryParse(seats?.Text,out _))
            {
                message.Text=t("Внесете цел број места.","Enter the total number of seats.");
                return;
            }
            // expectedVersion falls back to 0 when no mandate was loaded, and seats is sent as 0
            // on revoke. Each click gets a new requestId.
            await send("admin.dalmetix.council.mandate",new{municipalityCode="MK-307",expectedVersion=mandate?.Version??0L,requestId=Guid.NewGuid(),revoke,register,reference=reference.Text.Trim(),termReference=termReference?.Text.Trim(),username=username?.Text.Trim(),starts=starts?.Text.Trim(),ends=ends?.Text.Trim(),seats=revoke?0:int.Parse(seats!.Text),first=first?.Text.Trim(),last=last?.Text.Trim(),email=email?.Text.Trim(),password=password?.Password},token);
            if(password is not null)password.Password="";
            // Success returns to the council screen rather than the municipality list.
            await CouncilMandateAsync();
        }
        // Save is a write and is blocked after a failed save. Back / refresh reloads the context,
        // which clears that block.
        View.Children.Add(Button(revoke?t("Потврди укинување","Confirm revocation"):t("Зачувај","Save"),Save,true));
        View.Children.Add(Button(t("Назад / освежи","Back / refresh"),CouncilMandateAsync));
    }
    /// <summary>
    /// Appends directly to View, so the order of Field calls is the on-screen order.
    /// </summary>
    private TextBox Field(string label,int max,string?value=null)
    {
        var box=new TextBox{Header=label,MaxLength=max,Text=value??""};
        View.Children.Add(box);
        return box;
    }
    /// <summary>
    /// Any role other than department_head is displayed as Employee.
    /// </summary>
    private string Role(string role)=>role=="department_head"?t("Раководител","Department head"):t("Вработен","Employee");
    /// <summary>
    /// Lets the administrator change the current mayor's username, password or both. It requires a
    /// credential version from the server before sending anything.
    /// </summary>
    private void EditMayorCredentials(Mayor mayor)
    {
        Clear(t("Корисничко име и лозинка","Username and password"));
        View.Children.Add(Text($"{mayor.Name} {mayor.Surname} · {code}"));
        var city=cities.First(x=>x.Code==code);
        var username=new TextBox{Header=t("Кратко корисничко име","Short username"),Text=mayor.Username,MaxLength=city.UsernameMaxLength};
        var password=new PasswordBox{Header=t("Нова лозинка","New password")};
        var confirm=new PasswordBox{Header=t("Повтори ја новата лозинка","Confirm new password")};
        View.Children.Add(username);View.Children.Add(password);View.Children.Add(confirm);
        View.Children.Add(Text(t("Остави ги полињата за лозинка празни за да ја задржиш тековната лозинка.","Leave the password fields blank to keep the current password.")));
        var save=Button(t("Зачувај","Save"),async()=>
        {
            var newUsername=username.Text.Trim();
            // The comparison ignores case, so "Ana" to "ana" counts as unchanged. With an empty
            // password that edit is rejected as having no change.
            var usernameChanged=!string.Equals(newUsername,mayor.Username,StringComparison.OrdinalIgnoreCase);
            // && binds tighter than ||. The check rejects an empty username, or an unchanged
            // username together with an empty password.
            if(newUsername.Length==0||!usernameChanged&&password.Password.Length==0){message.Text=t("Внеси ново корисничко име или лозинка.","Enter a new username or password.");return;}
            // Rejects mismatched passwords and non-empty passwords made only of whitespace. Two
            // empty fields pass, which keeps the current password.
            if(password.Password!=confirm.Password||password.Password.Length!=0&&string.IsNullOrWhiteSpace(password.Password)){message.Text=t("Лозинките треба да се совпаѓаат и да содржат барем еден знак што не е празно место.","Passwords must match and contain a non-whitespace character.");return;}
            // An empty CredentialVersion stops the request before anything is sent.
            if(string.IsNullOrEmpty(mayor.CredentialVersion)){message.Text=t("Серверот сè уште не поддржува промена на градоначалничката најава.","The server does not yet support changing mayor credentials.");return;}
            // A dictionary is used so optional keys can be left out. username is added only when
            // changed, and newPassword only when non-empty.
            var body=new Dictionary<string,object?>{["municipalityCode"]=city.Code,["userId"]=mayor.UserId,["expectedVersion"]=mayor.Version,["credentialVersion"]=mayor.CredentialVersion,["requestId"]=Guid.NewGuid()};
            if(usernameChanged)body["username"]=newUsername;
            if(password.Password.Length!=0)body["newPassword"]=password.Password;
            // The finally block clears both password boxes whether the request succeeds or fails.
            try{await send("admin.dalmetix.mayor.credentials",body,token);await RefreshAsync();}
            finally{password.Password="";confirm.Password="";}
        },true);
        // Clears the password boxes before leaving the screen.
        var back=Button(t("Назад","Back"),()=>{password.Password="";confirm.Password="";ListView();return Task.CompletedTask;});
        View.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={save,back}});
    }
    private void ConfirmRevoke(Mayor mayor)
    {
        Clear(t("Отповикување градоначалник","Revoke mayor"));
        View.Children.Add(Text($"{t("Општина","Municipality")}: {code}\n{mayor.Name} {mayor.Surname} · {mayor.Username}"));
        // Sends the mayor's cached Version, so the request reflects the state that was on screen
        // when revoking.
        View.Children.Add(Button(t("Потврди отповикување","Confirm revocation"),async()=>{await send("admin.dalmetix.mayor.revoke",new{municipalityCode=code,expectedVersion=mayor.Version,requestId=Guid.NewGuid()},token);await RefreshAsync();},true));
        View.Children.Add(Button(t("Откажи","Cancel"),()=>{ListView();return Task.CompletedTask;}));
    }
    /// <summary>
    /// Builds one form for every assign, register and edit flow in both modes. In administrator
    /// mode, controls go straight into View. Staff mode collects them in a left-aligned panel up to
    /// 720 wide.
    /// </summary>
    private void Editor(bool register,Member?member=null,Mayor?currentMayor=null)
    {
        Clear(register?t("Регистрација и доделување пристап","Register and assign access"):t("Доделување / уредување пристап","Assign / edit access"));
        // In administrator mode fields is View itself, so adding to fields and adding to View
        // append to the same list.
        var fields=owner?View:new StackPanel{Spacing=12,MaxWidth=720,HorizontalAlignment=HorizontalAlignment.Left};
        if(!owner)View.Children.Add(fields);
        ComboBox?municipalitySelector=null;
        if(owner&&showMunicipalities is null)
        {
            municipalitySelector=new ComboBox{Header=t("Општина","Municipality"),HorizontalAlignment=HorizontalAlignment.Stretch};
            foreach(var city in cities)municipalitySelector.Items.Add(new ComboBoxItem{Content=t(city.NameMk,city.NameEn)+" · "+city.Code,Tag=city.Code});
            municipalitySelector.SelectedIndex=Array.FindIndex(cities,city=>city.Code==code);
            // Locked when recording a mandate for the current mayor, whose municipality is fixed.
            municipalitySelector.IsEnabled=currentMayor is null;
            View.Children.Add(municipalitySelector);
        }
        else fields.Children.Add(Text(t("Општина","Municipality")+": "+code));
        // Read-only when editing a member or the current mayor. Length limits come from the
        // selected city in administrator mode and are 45 in staff mode.
        var username=new TextBox{Header=t("Кратко корисничко име","Short username"),Text=currentMayor?.Username??member?.Username??"",IsReadOnly=member is not null||currentMayor is not null,MaxLength=owner?cities.First(x=>x.Code==code).UsernameMaxLength:45};
        var password=new PasswordBox{Header=t("Привремена лозинка (најмалку 8 знаци)","Temporary password (at least 8 characters)")};
        PasswordBox?newPassword=null,confirmPassword=null;
        // Staff mode pairs the username with a password only when registering.
        if(owner)View.Children.Add(username);
        else FieldPair(username,register?password:null);
        // The optional password change appears only when staff edit an existing member.
        if(!owner&&member is not null)
        {
            newPassword=new PasswordBox{Header=t("Нова лозинка (по избор)","New password (optional)"),MaxLength=256};
            confirmPassword=new PasswordBox{Header=t("Повтори ја новата лозинка","Confirm new password"),MaxLength=256};
            FieldPair(newPassword,confirmPassword);
        }
        // Switches code at once and updates the username limit. Going Back afterwards therefore
        // shows the newly chosen municipality. Changes made while busy are ignored.
        if(municipalitySelector is not null)municipalitySelector.SelectionChanged+=(_,_)=>
        {
            if(busy||municipalitySelector.SelectedItem is not ComboBoxItem item)return;
            code=(string?)item.Tag;
            username.MaxLength=cities.First(city=>city.Code==code).UsernameMaxLength;
        };
        if(showMunicipalities is null)fields.Children.Add(Text(t("Внесете само кратко име, на пример aleksandar. Општината е избрана погоре; префиксот се додава автоматски.","Enter only a short name, for example aleksandar. The municipality is selected above; its prefix is added automatically.")));
        TextBox Person(string mk,string en)=>new(){Header=t(mk,en)};
        var first=Person("Име","First name");
        var last=Person("Презиме","Surname");
        // An email field exists only for administrator registrations.
        var email=owner&&register?Person("Е-пошта","Email"):null;
        // Administrator registration stacks name, surname, email and password. Staff registration
        // pairs first and last name, because the password already sits beside the username.
        if(register)
        {
            if(email is not null)
            {
                fields.Children.Add(first);
                fields.Children.Add(last);
                fields.Children.Add(email);
                fields.Children.Add(password);
            }
            else
            {
                FieldPair(first,last);
            }
        }
        var role=new ComboBox{Header=t("Улога","Role"),HorizontalAlignment=HorizontalAlignment.Stretch};
        role.Items.Add(Role("employee"));
        role.Items.Add(Role("department_head"));
        // Index 1 means department_head. Everything else, including new members, starts as
        // employee.
        role.SelectedIndex=member?.Role=="department_head"?1:0;
        var department=new ComboBox{Header=t("Сектор","Department"),HorizontalAlignment=HorizontalAlignment.Stretch};
        // An unknown or missing department gives -1, which Math.Max turns into 0, the first
        // department.
        foreach(var item in Departments)department.Items.Add(t(item.Mk,item.En));department.SelectedIndex=Math.Max(0,Array.FindIndex(Departments,item=>item.Value==member?.Department));
        // New assignments default to active.
        var active=new CheckBox{Content=t("Активен пристап","Active access"),IsChecked=member?.Active??true};
        // Role, department and active are shown only to staff. In administrator mode the
        // unattached controls still feed the body with their defaults: employee, the first
        // department and active.
        if(!owner){FieldPair(role,department);fields.Children.Add(active);}
        var assignedMandate=currentMayor?.Mandate;
        // ActField attaches boxes only in administrator mode. Staff forms build them but never
        // show or check them.
        var issuer=ActField("Издавач на актот","Issuing authority",180,assignedMandate?.Act.Issuer);
        var number=ActField("Број на актот","Act number",100,assignedMandate?.Act.Number);
        var archive=ActField("Архивска референца","Archive reference",240,assignedMandate?.Act.ArchiveReference);
        // With an external selector, dates use calendar pickers laid out in a grid. Otherwise
        // DateField falls back to yyyy-MM-dd text boxes.
        var dates=showMunicipalities is not null?new Grid{ColumnSpacing=8}:null;
        // Each DateField returns a getter that is read when Save runs, so later edits are picked
        // up.
        Func<DateOnly?>issued=DateField(t("Датум на актот","Act date"),t("Датум на актот (ГГГГ-ММ-ДД)","Act date (YYYY-MM-DD)"),assignedMandate?.Act.IssuedOn);
        Func<DateOnly?>startsAt=DateField(t("Мандат од","Mandate starts"),t("Мандат од (ГГГГ-ММ-ДД)","Mandate starts on (YYYY-MM-DD)"),assignedMandate?.Period.From);
        // The end date is exclusive, and Save requires it to be later than the start.
        Func<DateOnly?>endsAt=DateField(t("Мандат до (исклучиво)","Mandate ends (exclusive)"),t("Мандат до, без овој датум (ГГГГ-ММ-ДД)","Mandate ends before (YYYY-MM-DD)"),assignedMandate?.Period.To);
        if(dates is not null)View.Children.Add(dates);
        fields.Children.Add(Text(owner?t("Само root Manager 2 доделува градоначалник. Со новото доделување се заменува претходниот.","Only root Manager 2 assigns a mayor. A new assignment replaces the previous one."):t("Пристапот важи само за оваа општина. Корисникот не добива градоначалнички или глобални права.","Access applies only to this municipality. No mayor or global privileges are granted.")));

        async Task Save()
        {
            // Validates the optional password change only when both boxes exist, that is for a
            // staff edit.
            if(newPassword is not null&&confirmPassword is not null)
            {
                if(newPassword.Password!=confirmPassword.Password){message.Text=t("Лозинките треба да се совпаѓаат.","The passwords must match.");return;}
                // An empty new password keeps the current one. "abc" fails at 3 characters, as
                // does any non-empty value made only of whitespace.
                if(newPassword.Password.Length!=0&&(newPassword.Password.Length<8||string.IsNullOrWhiteSpace(newPassword.Password))){message.Text=t("Новата лозинка треба да има најмалку 8 знаци.","The new password must have at least 8 characters.");return;}
            }
            object?mayorMandate=null;
            if(owner)
            {
                // Administrators must fill all act fields and three valid dates, with the end
                // after the start. The same start and end day is rejected.
                if(string.IsNullOrWhiteSpace(issuer.Text)||string.IsNullOrWhiteSpace(number.Text)||string.IsNullOrWhiteSpace(archive.Text)||issued() is not {} issuedOn||startsAt() is not {} from||endsAt() is not {} to||to<=from){message.Text=t("Внесете издавач, број, архивска референца и важечки датумски период.","Enter an issuer, act number, archive reference and a valid date range.");return;}
                // The mandate object is sent only by administrators. Staff requests carry null.
                mayorMandate=new{issuer=issuer.Text.Trim(),number=number.Text.Trim(),archiveReference=archive.Text.Trim(),issuedOn,startsOn=from,endsOn=to};
            }
            // The action name is composed from the mode. For example, an administrator registering
            // gives "admin.dalmetix.mayor.register", and staff editing an existing member gives
            // "dalmetix.staff.update".
            var action=(owner?"admin.dalmetix.mayor.":"dalmetix.staff.")+(register?"register":member is not null?"update":"assign");
            // Administrators send the cached version of the current mayor entry, which the !
            // assumes is present. Staff send the member's version, or 0 for a new member.
            var expectedVersion=owner?cities.First(x=>x.Code==code).Mayor!.Version:member?.Version??0;
            // One id per save. It also feeds the generated email below.
            var requestId=Guid.NewGuid();
            // The email is taken from the field when present. A staff registration gets a unique
            // address built from requestId in N format, which is 32 hex digits. Other requests
            // send an empty string. An empty new password is sent as null.
            var body=new
            {
                municipalityCode=code,username=username.Text.Trim(),first=first.Text.Trim(),last=last.Text.Trim(),email=email?.Text.Trim()??(register?$"{requestId:N}@dalmetix.invalid":""),
                password=password.Password,
                newPassword=newPassword?.Password is {Length:>0}value?value:null,
                role=role.SelectedIndex==1?"department_head":"employee",
                department=Departments[Math.Max(0,department.SelectedIndex)].Value,
                active=active.IsChecked.GetValueOrDefault(),expectedVersion,requestId,mayorMandate
            };
            // Freezes the municipality during the request so code cannot change while it is in
            // flight.
            if(municipalitySelector is not null)municipalitySelector.IsEnabled=false;
            // Success reloads and rebuilds the list. A failure propagates to Run, which marks the
            // state as needing refresh.
            try{await send(action,body,token);await RefreshAsync();}
            finally
            {
                // The password boxes are cleared after every attempt, successful or not.
                ClearPasswords();
                // Re-enabled only when no current mayor is locked in.
                if(municipalitySelector is not null)municipalitySelector.IsEnabled=currentMayor is null;
            }
        }
        void ClearPasswords()
        {
            password.Password="";
            if(newPassword is not null)newPassword.Password="";
            if(confirmPassword is not null)confirmPassword.Password="";
        }
        var save=Button(t("Зачувај","Save"),Save,true);
        var back=Button(t("Назад","Back"),()=>
        {
            ClearPasswords();
            ListView();
            return Task.CompletedTask;
        });
        // With date pickers or in staff mode, Save and Back sit side by side. Otherwise they are
        // stacked in View. The return stops control before the local functions below.
        if(dates is not null||!owner){fields.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Children={save,back}});return;}
        View.Children.Add(save);View.Children.Add(back);

        // Two equal star columns. Omitting the second element leaves the right half empty.
        void FieldPair(FrameworkElement first,FrameworkElement?second=null)
        {
            var grid=new Grid{ColumnSpacing=12};
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
            grid.Children.Add(first);
            if(second is not null){Grid.SetColumn(second,1);grid.Children.Add(second);}
            fields.Children.Add(grid);
        }
        // Attaches the box only in administrator mode but always returns it, so Save can read it
        // in either mode.
        TextBox ActField(string mk,string en,int max,string?value=null)
        {
            var box=new TextBox{Header=t(mk,en),Text=value??"",MaxLength=max};
            if(owner)View.Children.Add(box);
            return box;
        }
        // Returns a getter for the entered date, using either a picker or a strict text box
        // depending on whether the dates grid exists.
        Func<DateOnly?>DateField(string label,string legacyLabel,DateOnly?value)
        {
            if(dates is null)
            {
                // legacyLabel is already translated, so it is passed as both variants.
                var legacy=ActField(legacyLabel,legacyLabel,10,value?.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
                // Only exact yyyy-MM-dd parses. Anything else yields null, which Save rejects.
                return()=>DateOnly.TryParseExact(legacy.Text.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date)?date:null;
            }
            // A stored date becomes midnight of that day, as a DateTimeOffset with the local
            // offset.
            var picker=new CalendarDatePicker{Header=label,PlaceholderText=t("Избери датум","Select date"),Date=value is null?null:new DateTimeOffset(value.Value.ToDateTime(TimeOnly.MinValue)),HorizontalAlignment=HorizontalAlignment.Stretch};
            dates.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
            // Each picker takes the next column, since the child count before adding is 0, 1 and
            // then 2.
            Grid.SetColumn(picker,dates.Children.Count);dates.Children.Add(picker);
            // Only the calendar day of the picked value is kept.
            return()=>picker.Date is {}date?DateOnly.FromDateTime(date.Date):null;
        }
    }
    /// <summary>
    /// UsernameMaxLength sets the limit for short usernames in that municipality.
    /// </summary>
    private sealed record City(string Code,string NameMk,string NameEn,Mayor?Mayor,int UsernameMaxLength);
    /// <summary>
    /// A null UserId means no mayor is assigned. An empty CredentialVersion blocks credential
    /// changes.
    /// </summary>
    private sealed record Mayor(int? UserId,string?Username,string?Name,string?Surname,long Version,MayorMandate?Mandate,string? CredentialVersion);
    private sealed record MayorMandate(MayorAct Act,MayorPeriod Period);
    private sealed record MayorAct(string Issuer,string Number,DateOnly IssuedOn,string ArchiveReference);
    /// <summary>
    /// A null To marks an open-ended mandate.
    /// </summary>
    private sealed record MayorPeriod(DateOnly From,DateOnly? To);
    private sealed record Member(int UserId,string Username,string? Name,string? Surname,string Role,string Department,bool Active,long Version);
    private bool AccountVisible(Member member)=>member.Active||showInactiveStaff;
    /// <summary>
    /// The dates are kept as text exactly as sent. A null ChairId means no chair is recorded.
    /// </summary>
    private sealed record Mandate(int? ChairId,string? Username,string? Starts,string? Ends,int Seats,string? Reference,string? TermReference,long Version);
}
