/*
 * Runs the program's one window in two modes that BuildShell swaps between by rebuilding the whole
 * content tree. Map mode shows a transparent, shaped map of municipalities with a sign-in panel
 * placed beside the country border. Workspace mode shows a navigation pane whose entries depend on
 * the signed-in role and on permissions and structure loaded asynchronously from the XNet API.
 * Sign-in can be automatic: a username kept in a per-municipality text file and a password kept in
 * the Windows PasswordVault are replayed after a short delay. Shared fields such as section,
 * selectedCity, signedInUser and workspace carry state across rebuilds, so they must be set before
 * BuildShell or RenderWorkspaceContent is called.
 */
using DalmeTix.Controls;
using DalmeTix.Services;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Root.WinUI.Controls;
using System.Text.Json;
using Windows.Foundation;
using Windows.Security.Credentials;
using Windows.System;
namespace DalmeTix;
public sealed class MainWindow : DalmeTixWindow{
 /// <summary>
 /// Per-user folder for remembered data: one "&lt;code&gt;.txt" file per municipality code holding
 /// a username, plus "last-municipality.txt" holding the code of the last municipality whose
 /// credential was stored.
 /// </summary>
 private static readonly string RememberedUsersDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DalmeTix","remembered-users");
 private readonly Language language=new();private readonly WorkspaceBackground workspaceBackground=new();
 private readonly MapData map=MapData.Load();
 /// <summary>
 /// lifetime is cancelled when the window closes; every API call and delay takes its token, so
 /// pending work stops instead of touching disposed controls.
 /// </summary>
 private readonly XNetApiClient api=new();private readonly CancellationTokenSource lifetime=new();private readonly TransparentMapWindow nativeWindow;
 /// <summary>
 /// Legacy workspace sections as (Macedonian, English) pairs. The Macedonian text doubles as the
 /// navigation tag and as the value of section, so entry 0, "Преглед", is also the overview route
 /// used throughout.
 /// </summary>
 private readonly(string Mk,string En)[]sections=[("Преглед","Overview"),("Кабинет","Mayor's office"),("Правен сектор","Legal affairs"),("Образование","Education"),("Финансии","Finance"),("Урбанизам","Urban planning"),("Комунално","Municipal services"),("Инспекторат","Inspectorate"),("Човечки ресурси","Human resources"),("Ревизија","Audit"),("Противпожарна","Fire service")];
 /// <summary>
 /// Routes an employee may open, keyed by navigation tag. LoadEmployeeWorkspaceAsync fills it and
 /// RenderEmployeePage reads it. Ordinal comparison keeps route ids exact.
 /// </summary>
 private readonly Dictionary<string,EmployeePage>employeePages=new(StringComparer.Ordinal);
 /// <summary>
 /// workspace selects which mode BuildShell builds. signingIn blocks re-entrant sign-in, language
 /// changes and municipality switches while a request is running. closed is set once by the Closed
 /// handler and checked after every await.
 /// </summary>
 private MacedoniaMapView?mapView;private XNetUser?signedInUser;private bool signingIn,closed,workspace;
 /// <summary>
 /// When true, sign-in targets the City of Skopje code instead of selectedCity, and the map is
 /// built with no municipality preselected.
 /// </summary>
 private bool cityOfSkopje;
 private const string SkopjeCityCode="LX-SKP";
 private Grid root=null!;private Grid body=null!;private Grid workspaceContent=null!;private NavigationView? workspaceNavigation;
 /// <summary>
 /// structureNavigationRevision is bumped by each LoadStructureNavigationAsync call so that only
 /// the newest call applies its result. legacyWorkspaceEntries holds the current pane's legacy
 /// section items so a structure panel can trigger a reload later.
 /// </summary>
 private string section="Преглед";private string selectedCity="Кичево";private long structureNavigationRevision;private List<NavigationViewItem>legacyWorkspaceEntries=[];
 private Grid?prompt;private Border?loginPanel;private TextBox?username;private PasswordBox?password;
 /// <summary>
 /// retainedUsername and retainedPassword carry typed text across a rebuild caused by a language
 /// switch. tryRememberedLogin allows automatic sign-in only in the first BuildMap call.
 /// rememberUsername is null when the toggle should be reloaded from disk, otherwise it holds the
 /// user's current choice.
 /// </summary>
 private string retainedUsername="",retainedPassword="";private bool tryRememberedLogin=true;private bool?rememberUsername;
 private const string Accent="#8ADACB",Muted="#AEBBB6";
 /// <summary>
 /// The window has no border or title bar, cannot be resized or maximized, and is moved to cover
 /// the work area of the display it is on (the primary display as fallback).
 /// </summary>
 public MainWindow(){Title="DalmeTix — WinUI 3";if(AppWindow.Presenter is OverlappedPresenter presenter){presenter.SetBorderAndTitleBar(false,false);presenter.IsResizable=false;presenter.IsMaximizable=false;var display=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Primary);AppWindow.MoveAndResize(display.WorkArea);}
 // The remembered municipality must be restored before BuildShell, because BuildMap reads
 // selectedCity and cityOfSkopje to preselect the map and label the panel.
 SystemBackdrop=new TransparentMapBackdrop();nativeWindow=new TransparentMapWindow(this);Closed+=(_,_)=>{closed=true;lifetime.Cancel();api.Dispose();nativeWindow.Dispose();};RestoreRememberedMunicipality();BuildShell();}
 /// <summary>
 /// CityName shows "Municipality" when selectedCity does not match any municipality in the map
 /// data. Otherwise it gives that municipality's name in the active language.
 /// </summary>
 private string T(string mk,string en)=>language.Text(mk,en);private string CityName=>cityOfSkopje?T("Град Скопје","City of Skopje"):map.Municipalities.FirstOrDefault(m=>m.Name==selectedCity)is{}municipality?T(municipality.Name,municipality.EnglishName):T("Општина","Municipality");
 /// <summary>
 /// Accepts "#RRGGBB" or "#AARRGGBB". The colour channels are always the last six hex digits, and
 /// alpha is read from the first two only when there are eight. For example "#18FFFFFF" gives alpha
 /// 0x18 over white, while "#302B26" gives full opacity.
 /// </summary>
 private static SolidColorBrush Brush(string hex){hex=hex.TrimStart('#');byte a=hex.Length==8?Convert.ToByte(hex[..2],16):(byte)255;return new(Windows.UI.Color.FromArgb(a,Convert.ToByte(hex[^6..^4],16),Convert.ToByte(hex[^4..^2],16),Convert.ToByte(hex[^2..],16)));}
 private static TextBlock Text(string value,double size=14,string color="#E9EFEC",bool bold=false)=>new(){Text=value,FontFamily=new("Segoe UI Variable"),FontSize=size,Foreground=Brush(color),TextWrapping=TextWrapping.Wrap,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal};
 private static Border Card(UIElement child,double padding=20)=>new(){Child=child,Padding=new(padding),Background=Brush("#D4262927"),BorderBrush=Brush("#18FFFFFF"),BorderThickness=new(1),CornerRadius=new(12)};
 /// <summary>
 /// Builds a full-width, left-aligned button; the click handler is attached only when one is given.
 /// </summary>
 private Button Button(string content,RoutedEventHandler? clicked=null)
 {var button=new Button{Content=content,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left,MinHeight=44,Padding=new(14,10,14,10)};if(clicked!=null)button.Click+=clicked;return button;}
 private void BuildShell()
 {
  // Each call starts from a fresh root. The title row is 64 px only in workspace mode and 0 in map
  // mode. Enter or Escape closes a visible prompt from anywhere in the window. All control
  // references are reset to null before building, so later handlers never act on controls from the
  // previous tree.
  root=new Grid{RequestedTheme=ElementTheme.Dark};if(workspace)workspaceBackground.Apply(root);root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(workspace?64:0)});root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});root.KeyDown+=(_,e)=>{if(prompt!=null&&prompt.Visibility==Visibility.Visible&&(e.Key==VirtualKey.Enter||e.Key==VirtualKey.Escape)){DismissPrompt();e.Handled=true;}};var workspaceTitle=workspace?BuildWorkspaceTitle():null;body=new Grid();Grid.SetRow(body,1);root.Children.Add(body);workspaceNavigation=null;username=null;password=null;loginPanel=null;prompt=null;mapView=null;if(workspace)BuildWorkspace();else BuildMap();
  // The title bar is detached before leaving workspace mode and attached to the new drag region
  // after entering it. The transparent backdrop and native transparency apply only to map mode.
  // The map region is refreshed on the dispatcher so it runs after the new content has been laid
  // out.
  if(workspaceTitle==null&&ExtendsContentIntoTitleBar)SetTitleBar(null);Content=root;ExtendsContentIntoTitleBar=workspace;if(workspaceTitle!=null)SetTitleBar(workspaceTitle.DragRegion);SystemBackdrop=workspace?null:new TransparentMapBackdrop();nativeWindow.SetTransparent(!workspace);DispatcherQueue.TryEnqueue(RefreshMapRegion);
 }
 private RootTitleBox BuildWorkspaceTitle()
 {
  // The subtitle is the current city name, taken at build time; a city change only shows after the
  // next BuildShell.
  var title=new RootTitleBox{Title="DalmeTix",Subtitle=CityName,IconContent=new Image{Source=new BitmapImage(new Uri("ms-appx:///Assets/DalmeTix.ico")),Width=40,Height=40,Stretch=Microsoft.UI.Xaml.Media.Stretch.Uniform}};title.SetFullHeightButtonWidth(0);title.UpdateCaptionInset(152);title.SetCaptionButtonsOnly(true);
  var menu=new MenuFlyout();void AddLanguage(string name,string code)
  {var item=new MenuFlyoutItem{Text=name};item.Click+=(_,_)=>{if(signingIn)return;language.Select(code);BuildShell();};menu.Items.Add(item);}
  AddLanguage("Македонски","mk");AddLanguage("English","en");var systemButtons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Height=32};
  var languageButton=new DropDownButton{Content=language.Code=="mk"?"МК":"EN",Flyout=menu,Width=60,Height=32,Background=Brush("#00000000"),BorderThickness=new(0),Padding=new(6,0,6,0)};ToolTipService.SetToolTip(languageButton,T("Јазик","Language"));systemButtons.Children.Add(languageButton);
  var minimize=CaptionButton(new FontIcon{Glyph="\uE921",FontSize=12},T("Минимизирај","Minimize"),46,32);minimize.Click+=(_,_)=>(AppWindow.Presenter as OverlappedPresenter)?.Minimize();systemButtons.Children.Add(minimize);
  // The hover and pressed resources turn the close button red only for this button.
  var close=CaptionButton("✕",T("Затвори","Close"),46,32);close.Resources["ButtonBackgroundPointerOver"]=Brush("#991B1B");close.Resources["ButtonBackgroundPressed"]=Brush("#7F1D1D");close.Click+=(_,_)=>Close();systemButtons.Children.Add(close);
  root.Children.Add(title);root.Children.Add(systemButtons);return title;
 }
 private static Button CaptionButton(object content,string tooltip,double width,double height)
 {
  var button=new Button{Content=content,Width=width,Height=height,Background=Brush("#00000000"),BorderThickness=new(0),CornerRadius=new(0),Padding=new(0),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
  AutomationProperties.SetName(button,tooltip);ToolTipService.SetToolTip(button,tooltip);return button;
 }
 private void BuildMap()
 {mapView=new(map,language,cityOfSkopje?null:selectedCity);mapView.WindowShapeChanged+=RefreshMapRegion;mapView.SizeChanged+=(_,_)=>PositionLoginPanel();
  var menu=new MenuFlyout();void Add(string label,Action action){var item=new MenuFlyoutItem{Text=label};item.Click+=(_,_)=>action();menu.Items.Add(item);}
  // Typed credentials are kept in the retained fields before the rebuild, so a language switch
  // does not erase them. If the fields do not exist yet, the previously retained values are kept.
  void SelectLanguage(string code){if(signingIn)return;retainedUsername=username?.Text??retainedUsername;retainedPassword=password?.Password??retainedPassword;language.Select(code);BuildShell();}
  Add("Македонски",()=>SelectLanguage("mk"));Add("English",()=>SelectLanguage("en"));menu.Items.Add(new MenuFlyoutSeparator());Add(T("Најава за Град Скопје","Sign in to the City of Skopje"),SelectSkopjeCity);menu.Items.Add(new MenuFlyoutSeparator());Add(T("Минимизирај","Minimize"),()=>(AppWindow.Presenter as OverlappedPresenter)?.Minimize());Add(T("Затвори","Close"),()=>Close());mapView.ContextFlyout=menu;body.Children.Add(mapView);
  var controlRadius=new CornerRadius(5);var panel=new StackPanel{Spacing=8};var cityLabel=Text("",14,"#E8E2D4",true);cityLabel.VerticalAlignment=VerticalAlignment.Center;cityLabel.TextTrimming=TextTrimming.CharacterEllipsis;
  var prominentGrid=new Grid{ColumnSpacing=8};prominentGrid.ColumnDefinitions.Add(new ColumnDefinition());prominentGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});prominentGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  prominentGrid.Children.Add(cityLabel);var rememberLabel=Text(T("Запомни ме","Remember me"),12,"#E8E2D4");rememberLabel.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(rememberLabel,1);prominentGrid.Children.Add(rememberLabel);
  var remember=new ToggleSwitch{OnContent=null,OffContent=null,MinWidth=0,HorizontalAlignment=HorizontalAlignment.Right};AutomationProperties.SetName(remember,T("Запомни корисничко име","Remember username"));Grid.SetColumn(remember,2);prominentGrid.Children.Add(remember);panel.Children.Add(prominentGrid);
  var credentials=new Grid{ColumnSpacing=8};credentials.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});credentials.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});credentials.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  var usernameThickness=new Thickness(8,3,8,3);
  username=new TextBox{PlaceholderText=T("Корисничко име","Username"),Text=retainedUsername,MinHeight=0,MinWidth=0,FontSize=13,Padding=usernameThickness};password=new PasswordBox{PlaceholderText=T("Лозинка","Password"),Password=retainedPassword,MinHeight=0,MinWidth=0,FontSize=13,Padding=usernameThickness};
  // Reads the username remembered for the current municipality. A non-empty file turns the toggle
  // on, and an empty or missing file turns it off.
  void LoadRememberedUsername(){var alias=ReadRememberedUsername();rememberUsername=alias.Length>0;username!.Text=alias;remember.IsOn=rememberUsername.Value;}
  // The toggle state is read from disk only when rememberUsername is null, that is on first build
  // or after a municipality change or a sign-in; otherwise the user's choice survives the rebuild.
  // The vault lookup for automatic sign-in happens at most once per window.
  PasswordCredential?remembered;if(rememberUsername is null)LoadRememberedUsername();else remember.IsOn=rememberUsername.Value;remembered=tryRememberedLogin?ReadRememberedLogin():null;tryRememberedLogin=false;
  // Turning the toggle off removes the stored vault credential first and then deletes the username
  // file. The order matters because ForgetRememberedLogin finds the credential through the alias
  // in that file.
  remember.Toggled+=(_,_)=>{rememberUsername=remember.IsOn;if(!remember.IsOn&&LoginMunicipalityCode is{}code){ForgetRememberedLogin(code);SaveRememberedUsername(code,"");}};
  SolidColorBrush fieldBackground=Brush("#302B26"),focusedFieldBackground=Brush("#39332C"),fieldBorder=Brush("#494039"),focusBorder=Brush("#93846C"),placeholder=Brush("#D6CEB7"),transparent=Brush("#00000000");
  AutomationProperties.SetName(username,T("Корисничко име","Username"));AutomationProperties.SetName(password,T("Лозинка","Password"));
  // Wraps a text field in a Border that draws the background and border. The field's own template
  // brushes are made transparent so that only the frame reacts to focus.
  Border Framed(Microsoft.UI.Xaml.Controls.Control field){var frame=new Border{Child=field,Height=30,CornerRadius=controlRadius,Background=fieldBackground,BorderBrush=fieldBorder,BorderThickness=new(1)};field.Background=transparent;field.BorderBrush=transparent;field.BorderThickness=new(0);field.UseSystemFocusVisuals=false;field.Resources["TextControlBackgroundPointerOver"]=transparent;field.Resources["TextControlBackgroundFocused"]=transparent;field.Resources["TextControlBorderBrushPointerOver"]=transparent;field.Resources["TextControlBorderBrushFocused"]=transparent;field.Resources["TextControlBorderThemeThicknessFocused"]=new Thickness(0);field.Resources["TextControlPlaceholderForeground"]=placeholder;field.Resources["TextControlPlaceholderForegroundPointerOver"]=placeholder;field.Resources["TextControlPlaceholderForegroundFocused"]=placeholder;field.GotFocus+=(_,_)=>{frame.BorderBrush=focusBorder;frame.Background=focusedFieldBackground;};field.LostFocus+=(_,_)=>{frame.BorderBrush=fieldBorder;frame.Background=fieldBackground;};return frame;}
  // Enter in the username moves focus to the password; Enter in the password starts sign-in.
  username.KeyDown+=(_,e)=>{if(e.Key==VirtualKey.Enter){password.Focus(FocusState.Programmatic);e.Handled=true;}};password.KeyDown+=async(_,e)=>{if(e.Key==VirtualKey.Enter){e.Handled=true;await LoginAsync();}};
  var signIn=new Button{Content=T("Најави се","Sign in"),Height=30,MinHeight=0,FontSize=13,FontWeight=FontWeights.SemiBold,Padding=new(11,3,11,3),Background=new SolidColorBrush(MacedoniaMapView.BadgeOutline),Foreground=Brush("#262222"),BorderThickness=new(0),CornerRadius=controlRadius};
  signIn.Resources["ButtonBackgroundPointerOver"]=Brush("#CCC17C");signIn.Resources["ButtonBackgroundPressed"]=Brush("#AA9D57");signIn.Resources["ButtonForegroundPointerOver"]=Brush("#262222");signIn.Resources["ButtonForegroundPressed"]=Brush("#262222");
  signIn.Click+=async(_,_)=>await LoginAsync();
  credentials.Children.Add(Framed(username));var passwordFrame=Framed(password);Grid.SetColumn(passwordFrame,1);credentials.Children.Add(passwordFrame);Grid.SetColumn(signIn,2);credentials.Children.Add(signIn);panel.Children.Add(credentials);
  loginPanel=new Border{Child=panel,Width=388,Padding=new(10),Background=new SolidColorBrush(MacedoniaMapView.BadgeBackground),BorderBrush=Brush("#625A43"),BorderThickness=new(1),CornerRadius=new(10),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top};
  loginPanel.SizeChanged+=(_,_)=>PositionLoginPanel();
  root.SizeChanged+=(_,_)=>PositionLoginPanel();
  // Hidden while a remembered credential is waiting for automatic sign-in, or when there is no
  // city to sign in to.
  loginPanel.Visibility=remembered!=null||(selectedCity==null&&!cityOfSkopje)?Visibility.Collapsed:Visibility.Visible;
  // Picking a municipality clears the password and reloads the remembered username only when the
  // target actually changed, for example on a switch from Skopje to a municipality or between two
  // municipalities. The panel is then shown, faded in and repositioned after layout. Making it
  // visible also stops a pending automatic sign-in.
  mapView.MunicipalitySelected+=municipality=>{if(signingIn)return;var changed=cityOfSkopje||selectedCity!=municipality.Name;cityOfSkopje=false;selectedCity=municipality.Name;if(changed){password.Password="";LoadRememberedUsername();}cityLabel.Text=language.Code=="mk"?municipality.Name:municipality.EnglishName;loginPanel.Visibility=Visibility.Visible;DispatcherQueue.TryEnqueue(PositionLoginPanel);DalmeTix.Controls.MacedoniaMapView.Fade(loginPanel,0,1,220);username.Focus(FocusState.Programmatic);};
  // The automatic sign-in task is not awaited; it checks itself for closing and rebuilds.
  if(selectedCity!=null||cityOfSkopje)cityLabel.Text=CityName;body.Children.Add(loginPanel);if(remembered is{}saved)_=LoginRememberedAsync(loginPanel,saved);
 }
 private void SelectSkopjeCity()
 {
  if(signingIn||cityOfSkopje)return;
  // Clearing rememberUsername makes the rebuilt map reload the toggle and username for the Skopje
  // code instead of keeping the previous municipality's state.
  rememberUsername=null;retainedPassword="";cityOfSkopje=true;BuildShell();
 }
 /// <summary>
 /// Null when selectedCity does not match any municipality. ReadRememberedUsername and
 /// ReadRememberedLogin then return nothing, and the toggle handler skips clearing.
 /// </summary>
 private string?LoginMunicipalityCode=>cityOfSkopje?SkopjeCityCode:map.Municipalities.FirstOrDefault(municipality=>municipality.Name==selectedCity)?.Code;
 private static string RememberedUsernamePath(string code)=>Path.Combine(RememberedUsersDirectory,code+".txt");
 private static string RememberedMunicipalityPath=>Path.Combine(RememberedUsersDirectory,"last-municipality.txt");
 /// <summary>
 /// Vault resource name per municipality, so the same alias can hold separate passwords for
 /// different municipalities.
 /// </summary>
 private static string CredentialResource(string code)=>"DalmeTix/XNet/"+code;
 private void RestoreRememberedMunicipality()
 {
  // A missing file or folder surfaces as an IOException subtype, so a first run keeps the
  // defaults. An unknown code also leaves selectedCity unchanged.
  string code;try{code=File.ReadAllText(RememberedMunicipalityPath).Trim();}catch(IOException){return;}catch(UnauthorizedAccessException){return;}
  if(code==SkopjeCityCode)cityOfSkopje=true;
  else if(map.Municipalities.FirstOrDefault(municipality=>municipality.Code==code) is{}municipality)selectedCity=municipality.Name;
 }
 private PasswordCredential?ReadRememberedLogin()
 {
  // Automatic sign-in needs both a remembered alias and a resolvable municipality code. Any vault
  // failure, including an absent entry, yields null.
  var alias=ReadRememberedUsername();if(alias.Length==0||LoginMunicipalityCode is not{}code)return null;
  try{return new PasswordVault().Retrieve(CredentialResource(code),alias);}catch(Exception){return null;}
 }
 private static void ForgetRememberedLogin(string code)
 {try{var alias=File.ReadAllText(RememberedUsernamePath(code)).Trim();if(alias.Length==0)return;var vault=new PasswordVault();vault.Remove(vault.Retrieve(CredentialResource(code),alias));}catch(Exception){}}
 private static void SaveRememberedLogin(string code,string alias,string secret)
 {
  // The previously remembered alias must be read before anything is written, because
  // SaveRememberedUsername below overwrites the file that ForgetRememberedLogin reads.
  var previous="";try{previous=File.ReadAllText(RememberedUsernamePath(code)).Trim();}catch(IOException){}catch(UnauthorizedAccessException){}
  try
  {
   new PasswordVault().Add(new PasswordCredential(CredentialResource(code),alias,secret));
   // When the alias changed, the old alias's credential is removed while the file still names it.
   // The new credential was added just before under a different user name, so it stays.
   if(!string.Equals(previous,alias,StringComparison.Ordinal))ForgetRememberedLogin(code);
   // The last municipality is recorded only after the vault accepted the credential.
   Directory.CreateDirectory(RememberedUsersDirectory);File.WriteAllText(RememberedMunicipalityPath,code);
  }catch(Exception){/* The username preference remains optional when DalmeTix credential storage is unavailable. */}
  // The username is saved even if the vault step failed, so the toggle still prefills the name
  // next time.
  SaveRememberedUsername(code,alias);
 }
 private async Task LoginRememberedAsync(Border panel,PasswordCredential credential)
 {
  try
  {
   // Waits four seconds and then gives up if the window closed, the map was rebuilt (a different
   // panel), or the user made the panel visible by picking a municipality.
   await Task.Delay(TimeSpan.FromSeconds(4),lifetime.Token);if(closed||loginPanel!=panel||panel.Visibility!=Visibility.Collapsed)return;
   // Passing the password as rememberedPassword makes LoginAsync skip the prompt and avoid storing
   // the credential again.
   credential.RetrievePassword();await LoginAsync(credential.Password);
  }catch(OperationCanceledException)when(closed)
  {
   return;
  }catch(Exception){/* Explicit login remains available when remembered login is unavailable. */}
  finally
  {
   // After a failure or an abandoned attempt, the hidden panel is shown again and the shaped
   // region is recomputed to include it. This is skipped once the workspace has opened or the
   // panel was replaced.
   if(!closed&&!workspace&&loginPanel==panel){panel.Visibility=Visibility.Visible;PositionLoginPanel();RefreshMapRegion();}
  }
 }
 private string ReadRememberedUsername()
 {
  // Returns "" when no municipality code resolves or the file cannot be read; callers treat "" as
  // not remembered.
  if(LoginMunicipalityCode is not{}code)return"";
  try
  {
   return File.ReadAllText(RememberedUsernamePath(code)).Trim();
  }catch(IOException)
  {
   return""; /* No user-specific username has been remembered for this municipality yet. */
  }catch(UnauthorizedAccessException){return"";/* The remembered username is unavailable at this profile location. */}
 }
 private static void SaveRememberedUsername(string code,string value)
 {
  var path=RememberedUsernamePath(code);
  try
  {
   // An empty value deletes the file instead of writing an empty one, so ReadRememberedUsername
   // and ForgetRememberedLogin see nothing remembered.
   if(value.Length==0)File.Delete(path);
   else{Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(path,value);}
  }catch(IOException){/* The username preference remains optional when the profile data cannot be written. */}
  catch(UnauthorizedAccessException){/* The username preference remains optional when the profile location is unavailable. */}
 }
 private void PositionLoginPanel()
 {
  // Does nothing until the map and panel exist and the map has a laid-out display rectangle.
  if(mapView==null||loginPanel==null)return;var bounds=mapView.GetMapDisplayBounds();if(bounds.Width<=0)return;
  // Keeps a 12 px gap on each side of the window; the panel may shrink below its 388 px width on
  // narrow windows.
  loginPanel.MaxWidth=Math.Max(0,root.ActualWidth-24);
  var loginWidth=Math.Min(loginPanel.Width,loginPanel.MaxWidth);
  var loginHeight=loginPanel.ActualHeight;
  var maximumLeft=Math.Max(12,root.ActualWidth-loginWidth-12);
  var maximumTop=Math.Max(0,root.ActualHeight-loginHeight-12);
  // The preferred spot sits inside the map's right edge, inset by 4.5% of the map width clamped to
  // 12–56 px. For a map 1200 px wide with its right edge at 1500 and a 388 px panel: 1500−388−54 =
  // 1058.
  var preferredLeft=bounds.Right-loginWidth-Math.Clamp(bounds.Width*.045,12,56);
  // The panel's bottom goes 8 px above the map's bottom, clamped so it stays on screen. With the
  // map bottom at 1000 and a panel 90 px tall, top = 902.
  var top=Math.Clamp(bounds.Bottom-loginHeight-8,0,maximumTop);
  var clearLeft=GetLoginClearLeft(bounds,top);
  // When clearing the border at that height would push the panel off the right side, the panel
  // drops to the lowest allowed top and the border clearance is recomputed there.
  if(clearLeft>maximumLeft){top=maximumTop;clearLeft=GetLoginClearLeft(bounds,top);}
  // The panel never overlaps the border at its row when there is room, never sits left of the
  // preferred spot, and always stays within 12 px of the window edges.
  var left=Math.Clamp(Math.Max(preferredLeft,clearLeft),12,maximumLeft);
  // The margin is only reassigned when it moves by more than 0.1 px, so repeated SizeChanged calls
  // do not set an equal margin again.
  if(Math.Abs(loginPanel.Margin.Left-left)>.1||Math.Abs(loginPanel.Margin.Top-top)>.1)loginPanel.Margin=new(left,top,0,0);
  RefreshMapRegion();
 }
 private double GetLoginClearLeft(Rect bounds,double top)
 {
  var modelTop=map.Bounds.Top+((top-10-bounds.Top)*map.Bounds.Height/bounds.Height);var right=double.NegativeInfinity;
  foreach(var ring in map.CountryBorder)for(var index=0;index<ring.Count;index++)
  {
   var point=ring[index];
   // Every border vertex at or below the line counts toward the rightmost extent.
   if(point.Y>=modelTop)right=Math.Max(right,point.X);
   if(index==0)continue;
   var previous=ring[index-1];
   // Where an edge crosses the line, its X is interpolated. For example, with previous (10,0),
   // point (30,20) and a line at 5: 10 + 20×5/20 = 15.
   if(point.Y>=modelTop!=previous.Y>=modelTop)right=Math.Max(right,previous.X+((point.X-previous.X)*(modelTop-previous.Y)/(point.Y-previous.Y)));
  }
  // Maps the model X back to the screen and adds a 10 px gap. For model bounds left 0 and width
  // 100 shown at left 200 and width 500, a model X of 80 becomes 200 + 400 + 10 = 610.
  return bounds.Left+((right-map.Bounds.Left)*bounds.Width/map.Bounds.Width)+10;
 }
 private void RefreshMapRegion()
 {
  // The native shape is cleared in workspace mode, during the map's entry animation and while a
  // prompt covers the window.
  if(workspace||mapView==null||mapView.IsEntryAnimating||prompt?.Visibility==Visibility.Visible){nativeWindow.ClearShape();return;}
  var display=mapView.GetMapDisplayBounds();if(display.Width<=0||display.Height<=0)return;
  // Projects each municipality ring from model coordinates into the map's on-screen rectangle,
  // using the same linear mapping as the panel placement code.
  IEnumerable<List<Point>>municipalityRings=map.Municipalities.SelectMany(m=>m.Rings).Select(r=>r.Select(p=>new Point(display.Left+((p.X-map.Bounds.Left)*display.Width/map.Bounds.Width),display.Top+((p.Y-map.Bounds.Top)*display.Height/map.Bounds.Height))).ToList());
  // The first rectangle is a fixed 162×58 area at the map's top-left corner. The login panel is
  // added only while it is visible and laid out.
  var cursorBounds=new List<Rect>{new(display.Left,display.Top,162,58)};if(loginPanel?.Visibility==Visibility.Visible&&loginPanel.ActualWidth>0&&loginPanel.ActualHeight>0)cursorBounds.Add(new(loginPanel.Margin.Left,loginPanel.Margin.Top,loginPanel.ActualWidth,loginPanel.ActualHeight));
  nativeWindow.SetShape(municipalityRings,cursorBounds);
 }
 private async Task LoginAsync(string? rememberedPassword=null)
 {
  // Repeated Enter presses or clicks are ignored while a request runs, while a prompt is open,
  // after closing, or when the map controls do not exist.
  if(signingIn||closed||prompt?.Visibility==Visibility.Visible||username==null||password==null)return;
  var alias=username.Text.Trim();var passwordText=rememberedPassword??password.Password;
  // A missing username or password shows a prompt only for manual sign-in; automatic sign-in just
  // stops.
  if(string.IsNullOrWhiteSpace(alias)||string.IsNullOrEmpty(passwordText)){if(rememberedPassword==null)ShowPrompt(T("Внесете корисничко име и лозинка.","Enter your username and password."));return;}
  // The whole root stops taking input and the fields are disabled while the progress bar shows.
  // The finally block undoes this on every path except a closed window.
  signingIn=true;var interactionArea=root;var loginContent=(StackPanel)loginPanel!.Child!;var loginProgress=new ProgressBar{IsIndeterminate=true,Height=4,Foreground=new SolidColorBrush(MacedoniaMapView.BadgeOutline)};loginContent.Children.Add(loginProgress);interactionArea.IsHitTestVisible=false;username.IsEnabled=false;password.IsEnabled=false;
  try
  {
   string? municipalityCode=LoginMunicipalityCode;
   var user=await api.LoginAsync(alias,passwordText,municipalityCode,lifetime.Token);
   if(closed)return;
   // Credentials are saved only for a manual sign-in with the toggle on; automatic sign-in already
   // came from storage.
   signedInUser=user;if(rememberUsername==true&&rememberedPassword==null)SaveRememberedLogin(municipalityCode!,alias,passwordText);
   // Clears retained input and resets the toggle state, so returning to the map reloads the toggle
   // from disk.
   retainedUsername="";retainedPassword="";rememberUsername=null;
   password.Password="";
   App.RecordResidentCheck("sign-in completed");App.RecordCaseCheck("sign-in completed "+municipalityCode+" "+user.Access?.Role);App.RecordUtilityCheck("sign-in completed "+municipalityCode+" "+user.Access?.Role);
   // The first matching rule picks the opening section. A mayor goes to municipal services when
   // utility checks are on. An employee or department head goes to the utilities route under the
   // same flag. Anyone but a council chair goes to cases when case checks are on. A mayor goes to
   // residents when resident checks are on. Otherwise the overview opens.
   section=App.CheckUtilities&&user.Access?.Role=="mayor"?"Комунално":App.CheckUtilities&&IsEmployee(user.Access.Role)?"dalmetix-utilities":App.CheckCases&&user.Access?.Role!="council_chair"?"dalmetix-cases":App.CheckResidents&&user.Access?.Role=="mayor"?"dalmetix-residents":"Преглед";
   workspace=true;BuildShell();
  }catch(OperationCanceledException)when(closed)
  {
   return;
  }catch(Exception exception)when(rememberedPassword!=null)
  {
   App.RecordResidentCheck(exception is XNetApiException remembered?"sign-in failed "+remembered.Code:"sign-in failed "+exception.GetType().Name);
   App.RecordCaseCheck(exception is XNetApiException remembered2?"sign-in failed "+remembered2.Code:"sign-in failed "+exception.GetType().Name);
  }
  catch(OperationCanceledException){ShowPrompt(T("Серверот не одговори навреме. Обидете се повторно.","The server timed out. Please try again."));}
  catch(HttpRequestException){if(!closed)ShowPrompt(T("Не може да се воспостави безбедна врска со XNet. Проверете ја интернет-врската.","Unable to establish a secure connection to XNet. Check your internet connection."));}
  catch(XNetApiException exception){App.RecordResidentCheck("sign-in failed "+exception.Code);if(!closed)ShowPrompt(LoginError(exception.Code));}
  catch(Exception){if(!closed)ShowPrompt(T("Најавата не успеа. Обидете се повторно.","Sign-in failed. Please try again."));}
  finally
  {
   // The local password copy is cleared and signingIn is released even when the window closed.
   // Input is restored only while the window is open, and the fields are re-enabled only when the
   // map is still showing.
   passwordText=""; signingIn=false;
   if(!closed)
   {
    interactionArea.IsHitTestVisible=true;loginContent.Children.Remove(loginProgress);if(!workspace){username.IsEnabled=true;password.IsEnabled=true;}
   }
  }
 }
 /// <summary>
 /// Maps XNet error codes to localized messages; unlisted codes get a generic retry-later message.
 /// </summary>
 private string LoginError(string code)=>code switch
 {
  "dalmetix-invalid-username"=>T("Внесете само кратко корисничко име, на пример aleksandar, без dalmetix_ префикс. Користете латинични букви, цифри, точка, долна црта или цртичка.","Enter only a short username, for example aleksandar, without the dalmetix_ prefix. Use Latin letters, digits, dot, underscore or hyphen."),
  "dalmetix-access-required"=>T("Немате доделен пристап за оваа општина во DalmeTix. Контактирајте го администраторот или градоначалникот.","You have not been granted DalmeTix access to this municipality. Contact the administrator or mayor."),
  "authentication-mismatch" or "invalid-credentials" or "missing-credentials"=>T("Неточно корисничко име или лозинка.","Incorrect username or password."),
  "email-not-confirmed"=>T("Е-поштата на сметката не е потврдена.","The account email has not been confirmed."),
  "rate-limit-exceeded" or "authentication-rate-limited"=>T("Премногу обиди. Почекајте и обидете се повторно.","Too many attempts. Wait and try again."),
  "unsupported-client-app" or "operation-not-allowed-for-client"=>T("DalmeTix не е овозможен на XNet серверот. Контактирајте го администраторот.","DalmeTix is not enabled on the XNet server. Contact the administrator."),
  "user-list-unavailable" or "database-unavailable"=>T("XNet моментално не е подготвен за најава. Обидете се повторно подоцна.","XNet is not ready for sign-in. Please try again later."),
  _=>T("Најавата не успеа. Обидете се повторно подоцна.","Sign-in failed. Please try again later.")
 };
 private void ShowPrompt(string message)
 {
  // The dark overlay spans both root rows and sits above the map and panel. The native shape is
  // cleared so the overlay is not cut to the map outline. The OK button takes focus once loaded,
  // so Enter dismisses the prompt.
  prompt=new Grid{Background=Brush("#A0000000")};var panel=new StackPanel{Spacing=20};panel.Children.Add(Text(T("Најава","Sign in"),22,Accent,true));panel.Children.Add(Text(message,16));var ok=Button(T("Во ред","OK"),(_,_)=>DismissPrompt());panel.Children.Add(ok);var card=Card(panel,28);card.Width=390;card.HorizontalAlignment=HorizontalAlignment.Center;card.VerticalAlignment=VerticalAlignment.Center;prompt.Children.Add(card);Grid.SetRowSpan(prompt,2);root.Children.Add(prompt);nativeWindow.ClearShape();ok.Loaded+=(_,_)=>ok.Focus(FocusState.Programmatic);MacedoniaMapView.Fade(prompt,0,1,140);
 }
 /// <summary>
 /// After dismissal, the shape is recomputed and focus returns to the password for another try.
 /// </summary>
 private void DismissPrompt(){if(prompt!=null){root.Children.Remove(prompt);prompt=null;}RefreshMapRegion();password?.Focus(FocusState.Programmatic);}
 private void BuildWorkspace()
 {
  // workspaceContent is the single host that RenderWorkspaceContent clears and refills for each
  // section.
  workspaceContent=new Grid();var navigation=new NavigationView{PaneDisplayMode=NavigationViewPaneDisplayMode.Left,IsPaneOpen=true,OpenPaneLength=308,IsPaneToggleButtonVisible=false,IsBackButtonVisible=NavigationViewBackButtonVisible.Collapsed,IsSettingsVisible=false,AlwaysShowHeader=false,IsTitleBarAutoPaddingEnabled=false,Content=workspaceContent,Background=Brush("#00000000")};
  navigation.Resources["NavigationViewExpandedPaneBackground"]=Brush("#E1262927");
  navigation.Resources["NavigationViewContentBackground"]=Brush("#00000000");
  var profile=new StackPanel{Spacing=7,Margin=new(20,22,20,24),Width=268};
  profile.Children.Add(new PersonPicture{DisplayName=signedInUser!.DisplayName,Width=174,Height=174,HorizontalAlignment=HorizontalAlignment.Center,Margin=new(0,0,0,12)});
  var profileName=Text(signedInUser.DisplayName,23,"#E9EFEC",true);profileName.TextAlignment=TextAlignment.Center;profile.Children.Add(profileName);
  // Only a mayor has working modules loaded. When WorkModules.Load returns a set, it both trims
  // the legacy list below and adds module entries.
  var access=signedInUser.Access!;var workingModules=access.Role=="mayor"?WorkModules.Load(access.MunicipalityCode,signedInUser.UserId):null;
  var roleText=access.Role switch{"mayor"=>T("Градоначалник","Mayor"),"council_chair"=>T("Претседател на Совет","Council chair"),"department_head"=>T("Раководител","Department head"),_=>T("Вработен","Employee")};
  var role=Text(roleText+" · "+CityName,13,Accent,false);role.TextAlignment=TextAlignment.Center;profile.Children.Add(role);
  navigation.PaneHeader=profile;
  var back=new NavigationViewItem{Content=T("Одјави се / карта","Sign out / map"),Icon=new SymbolIcon(Symbol.Map),SelectsOnInvoked=false};navigation.FooterMenuItems.Add(back);
  // The footer item signs out, drops the stored password text and rebuilds into map mode. Any
  // other item with a string tag becomes the current section and re-renders.
  navigation.ItemInvoked+=(_,e)=>{if(e.InvokedItemContainer==back){workspace=false;signedInUser=null;api.SignOut();retainedPassword="";BuildShell();return;}if(e.InvokedItemContainer?.Tag is string id){section=id;RenderWorkspaceContent();}};
  this.workspaceNavigation=navigation;
  // Employees and department heads get an empty pane that LoadEmployeeWorkspaceAsync fills from
  // their permissions, instead of the fixed list below.
  if(IsEmployee(access.Role)){employeePages.Clear();body.Children.Add(navigation);_=LoadEmployeeWorkspaceAsync(navigation,signedInUser);return;}
  void AddSection(string id,string title,Symbol symbol)
  {var item=new NavigationViewItem{Content=title,Tag=id,Icon=new SymbolIcon(symbol)};navigation.MenuItems.Add(item);if(section==id)navigation.SelectedItem=item;}
  var glyphs=new[]{"\uE80F","\uE8F9","\uE8A5","\uE7BE","\uE8C7","\uE707","\uE90F","\uE9D9","\uE716","\uE9D5","\uE7C1"};
  var legacyEntries=new List<NavigationViewItem>();legacyWorkspaceEntries=legacyEntries;
  // Council chairs get no legacy sections. A mayor with working modules gets only the overview,
  // because the loop stops at the second entry. Entries after the overview are collected so the
  // structure loader can swap them out.
  for(var index=0;access.Role!="council_chair"&&index<sections.Length;index++)
  {if(index!=0&&workingModules!=null)break;var(mk,en)=sections[index];var item=new NavigationViewItem{Content=T(mk,en),Tag=mk,Icon=new FontIcon{Glyph=glyphs[index],FontFamily=new FontFamily("Segoe Fluent Icons")},Margin=new Thickness(8,2,8,2),MinHeight=42};navigation.MenuItems.Add(item);if(index!=0)legacyEntries.Add(item);if(section==mk)navigation.SelectedItem=item;}
  if(access.Role!="council_chair")
  {
   AddSection("dalmetix-cases",T("Предмети","Cases"),Symbol.Document);AddSection("dalmetix-residents",T("Жители","Residents"),Symbol.People);AddSection("dalmetix-companies",T("Фирми","Companies"),Symbol.Folder);AddSection("dalmetix-settlements",T("Населени места","Settlements"),Symbol.Map);AddSection("dalmetix-streets",T("Улици","Streets"),Symbol.Map);
   if(access.Role=="mayor")
   {
    // Module entries appear, indented, in catalog order, and only for module codes the mayor has
    // enabled.
    if(workingModules!=null)foreach(var module in WorkModules.Catalog.Where(module=>workingModules.Contains(module.Code)))
    {var moduleTag="dalmetix-work-module:"+module.Code;var item=new NavigationViewItem{Content=new TextBlock{Text=T(module.Albanian,module.English),Foreground=Brush("#F0F0C8")},Tag=moduleTag,Icon=WorkModules.Icon(module.Glyph),Margin=new(18,0,0,0)};navigation.MenuItems.Add(item);if(section==moduleTag)navigation.SelectedItem=item;}
    AddSection("dalmetix-work-modules",T("Работен органограм","Working organogram"),Symbol.Setting);
   }
   AddSection("dalmetix-structure",access.Role=="mayor"?T("Структура","Structure"):T("Мои органи","My teams"),Symbol.List);AddSection("dalmetix-competencies",T("Надлежности","Responsibilities"),Symbol.Library);AddSection("dalmetix-grants",T("Дозволи за пристап","Access grants"),Symbol.Permissions);AddSection("dalmetix-entities",T("Поврзани субјекти","Related entities"),Symbol.Folder);
   if(access.Role=="mayor")AddSection("dalmetix-migration",T("Премин на сектори","Sector cutover"),Symbol.Switch);
  }
  if(access.Role=="mayor")navigation.MenuItems.Add(new NavigationViewItem{Content=T("Вработени","Staff"),Tag="dalmetix-staff",Icon=new SymbolIcon(Symbol.People)});
  // The council entry exists only for municipality MK-307 and for the mayor or council chair. A
  // council chair always lands on it, since they have no other sections.
  if(access.MunicipalityCode=="MK-307"&&access.Role is"mayor"or"council_chair"){var councilItem=new NavigationViewItem{Content=T("Совет на Кичево","Kichevo Council"),Tag="dalmetix-council",Icon=new SymbolIcon(Symbol.Library)};navigation.MenuItems.Add(councilItem);if(access.Role=="council_chair"||section=="dalmetix-council"){section="dalmetix-council";navigation.SelectedItem=councilItem;}}
  // Content renders immediately with the fixed entries. Structure-driven navigation is then loaded
  // without waiting and may replace the legacy entries.
  body.Children.Add(navigation);RenderWorkspaceContent();if(access.Role!="council_chair")_=LoadStructureNavigationAsync(navigation,legacyEntries,signedInUser);
 }
 private async Task LoadStructureNavigationAsync(NavigationView navigation,List<NavigationViewItem>legacyEntries,XNetUser user)
 {var revision=++structureNavigationRevision;try
 {var model=new StructureWorkspace(user.Access!.MunicipalityCode,api.SendAsync);var legacy=await model.UseLegacyNavigationAsync(lifetime.Token);if(revision!=structureNavigationRevision||closed||!ReferenceEquals(signedInUser,user)||!body.Children.Contains(navigation))return;
 // In legacy mode, structure unit entries are removed and the legacy sections are put back right
 // after the overview, which is the first menu item. A section that pointed at a unit falls back
 // to the structure page.
 if(legacy)
 {foreach(var entry in navigation.MenuItems.OfType<NavigationViewItem>().Where(entry=>entry.Tag is string tag&&tag.StartsWith("dalmetix-unit:",StringComparison.Ordinal)).ToArray())navigation.MenuItems.Remove(entry);
 for(var index=0;index<legacyEntries.Count;index++)if(!navigation.MenuItems.Contains(legacyEntries[index]))navigation.MenuItems.Insert(index+1,legacyEntries[index]);
 if(section.StartsWith("dalmetix-unit:",StringComparison.Ordinal)){section="dalmetix-structure";navigation.SelectedItem=navigation.MenuItems.OfType<NavigationViewItem>().First(entry=>Equals(entry.Tag,section));RenderWorkspaceContent();}
 return;}
 // A structure without a version leaves the current entries untouched.
 var structure=await model.ReadStructureAsync(lifetime.Token);if(revision!=structureNavigationRevision||closed||!ReferenceEquals(signedInUser,user)||!body.Children.Contains(navigation)||structure.StructureVersion is null)return;
 // Only sectors, departments and other units become entries. The dictionary throws if the
 // structure repeats a unit id.
 var units=structure.Units.Where(unit=>unit.Kind is "sector" or "department" or "otherUnit").ToArray();var entries=units.ToDictionary(unit=>unit.UnitId,unit=>new NavigationViewItem{Content=unit.Label(language.Code),Tag="dalmetix-unit:"+unit.UnitId,Icon=new SymbolIcon(Symbol.Folder)});
 foreach(var entry in legacyEntries)navigation.MenuItems.Remove(entry);
 foreach(var entry in navigation.MenuItems.OfType<NavigationViewItem>().Where(entry=>entry.Tag is string tag&&tag.StartsWith("dalmetix-unit:",StringComparison.Ordinal)).ToArray())navigation.MenuItems.Remove(entry);
 // A unit nests under its parent when the parent is also listed; otherwise it is appended at the
 // top level. The group holding the current section is expanded so the selection is visible.
 foreach(var unit in units){var entry=entries[unit.UnitId];if(unit.ParentUnitId is{}parent&&entries.TryGetValue(parent,out var group)){group.MenuItems.Add(entry);if(section==(string)entry.Tag)group.IsExpanded=true;}else navigation.MenuItems.Add(entry);if(section==(string)entry.Tag)navigation.SelectedItem=entry;}
 // When the current section was a removed legacy entry or a unit that no longer exists, the
 // structure page is selected and rendered instead.
 if(legacyEntries.Any(entry=>Equals(entry.Tag,section))||(section.StartsWith("dalmetix-unit:",StringComparison.Ordinal)&&!entries.Values.Any(entry=>Equals(entry.Tag,section))))
 {section="dalmetix-structure";navigation.SelectedItem=navigation.MenuItems.OfType<NavigationViewItem>().First(entry=>Equals(entry.Tag,section));RenderWorkspaceContent();}
 }catch(OperationCanceledException)when(lifetime.IsCancellationRequested){}catch(XNetApiException){}catch(HttpRequestException){}catch(OperationCanceledException){}catch(Exception exception){App.Log(exception);}}
 private void RenderWorkspaceContent()
 {
  // The order of the checks below decides routing. The overview comes first for every role except
  // council chair, then every employee or department head goes through their permission pages, and
  // only then are the mayor and shared sections matched.
  workspaceContent.Children.Clear();
  if(section=="Преглед"&&signedInUser?.Access is{Role:not"council_chair"}municipalAccess){OpenMunicipalOverview(municipalAccess);return;}
  if(signedInUser is{Access:{} employeeAccess}&&IsEmployee(employeeAccess.Role)){RenderEmployeePage(signedInUser,employeeAccess);return;}
  if(section=="dalmetix-cases"&&signedInUser?.Access is{Role:not"council_chair"}casesAccess){workspaceContent.Children.Add(new CasesPanel(new StructureWorkspace(casesAccess.MunicipalityCode,api.SendAsync),language).View);return;}
  if(MunicipalDirectoryPanel.IsSection(section)&&signedInUser?.Access is{Role:"mayor"}directoryAccess){OpenMunicipalDirectory(directoryAccess);return;}
  if(signedInUser is{Access:{Role:"mayor"}access}&&(section=="Комунално"||section=="dalmetix-work-module:utilities")){var model=new StructureWorkspace(access.MunicipalityCode,api.SendAsync);workspaceContent.Children.Add(new MunicipalUtilitiesPanel(model,language).View);return;}
  // Saving the module setup calls BuildShell, so the pane is rebuilt with the new module entries.
  if(section=="dalmetix-work-modules"&&signedInUser is{Access:{Role:"mayor"}organAccess}organUser){var saved=WorkModules.Load(organAccess.MunicipalityCode,organUser.UserId);workspaceContent.Children.Add(WorkModules.SetupView(T,organAccess.MunicipalityCode,organUser.UserId,saved,BuildShell));return;}
  if(signedInUser is{Access:{Role:"mayor"}functionalAccess}functionalUser&&WorkModules.ModuleView(section,T) is{} functionalView){workspaceContent.Children.Add(functionalView);return;}
  // The structure page opens a team panel. For a mayor it gets the labels of the enabled modules,
  // and its OpenStaff callback jumps to the staff section and selects its entry.
  if(signedInUser is{Access:{}adminAccess}user&&section=="dalmetix-structure"){var modules=adminAccess.Role=="mayor"?WorkModules.Load(adminAccess.MunicipalityCode,user.UserId):null;var labels=WorkModules.Catalog.Where(module=>modules?.Contains(module.Code)==true).Select(module=>T(module.Albanian,module.English)).ToArray();var staff=new MunicipalTeamPanel(new(adminAccess.MunicipalityCode,api.SendAsync),language,user.UserId,adminAccess.Role=="mayor",labels,lifetime.Token);staff.OpenStaff=()=>{section="dalmetix-staff";if(workspaceNavigation is{}navigation)navigation.SelectedItem=navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(entry=>Equals(entry.Tag,section));RenderWorkspaceContent();};workspaceContent.Children.Add(staff.View);staff.OpenAsync();return;}
  if((section=="dalmetix-competencies"||section=="dalmetix-grants"||section=="dalmetix-entities"||section=="dalmetix-migration"||section.StartsWith("dalmetix-unit:",StringComparison.Ordinal))&&signedInUser?.Access is {} structureAccess)
  {var structure=new StructurePanel(new StructureWorkspace(structureAccess.MunicipalityCode,api.SendAsync),language,section,structureAccess.Role,lifetime.Token);structure.StructureActivated+=()=>{if(workspaceNavigation is {} navigation&&signedInUser is {} current)_=LoadStructureNavigationAsync(navigation,legacyWorkspaceEntries,current);};workspaceContent.Children.Add(structure.View);structure.OpenAsync();return;}
  if(section=="dalmetix-council"&&signedInUser?.Access is {MunicipalityCode:"MK-307"}councilAccess&&councilAccess.Role is "mayor" or "council_chair"){CouncilPanel council=new(T,api.SendAsync,councilAccess.Role=="council_chair");workspaceContent.Children.Add(council.View);council.OpenAsync(lifetime.Token);return;}
  if(section=="dalmetix-staff"&&signedInUser?.Access is{Role:"mayor"}accessAccess){var panel=new DalmeTixManagement.AccessPanel(T,api.SendAsync,false,accessAccess.MunicipalityCode);workspaceContent.Children.Add(new ScrollViewer{Content=panel.View,Margin=new(30,0,0,0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto});panel.OpenAsync(lifetime.Token);return;}
  // Any section not matched above falls through to a placeholder card over a faint municipality
  // preview; Skopje shows no preview.
  var preview=new Grid();if(!cityOfSkopje)preview.Children.Add(new MunicipalityPreviewView(map,selectedCity??"Кичево"){Opacity=.72,Margin=new(34),IsHitTestVisible=false});
  // A section that is not in the legacy list finds the default tuple, whose null Macedonian text
  // selects the Overview title.
  var text=new StackPanel{Spacing=8,Margin=new(24)};var item=sections.FirstOrDefault(entry=>entry.Mk==section);text.Children.Add(Text(item.Mk==null?T("Преглед","Overview"):T(item.Mk,item.En),22,"#E6EEEC",true));text.Children.Add(Text(CityName,14,Muted));text.Children.Add(Text(T("За овој приказ сè уште нема поврзани оперативни податоци.","Operational data has not been connected to this view yet."),14,Muted));preview.Children.Add(text);workspaceContent.Children.Add(Card(preview,0));
 }
 private static bool IsEmployee(string? role)=>role is"employee"or"department_head";
 private async Task LoadEmployeeWorkspaceAsync(NavigationView navigation,XNetUser user)
 {
  // A loading message replaces the content while permissions are fetched.
  workspaceContent.Children.Clear();workspaceContent.Children.Add(new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Margin=new(24),Spacing=12,Children={new TextBlock{Text=T("Се вчитуваат овластувањата…","Loading permissions…"),FontFamily=new("Segoe UI Variable"),FontSize=16,Foreground=Brush("#E9EFEC"),TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap},new ProgressBar{IsIndeterminate=true,Height=4,Foreground=Brush(Accent)}}});
  var model=new StructureWorkspace(user.Access.MunicipalityCode,api.SendAsync);
  try
  {
   // A JSON body of null is turned into an invalid-response API error, so it is handled like other
   // API failures.
   var result=await model.ReadAsync("employee.workspace",lifetime.Token);var permissions=JsonSerializer.Deserialize<EmployeePermissions>(result,StructureWorkspace.Json)??throw new XNetApiException("invalid-response");
   if(closed||!ReferenceEquals(signedInUser,user)||!body.Children.Contains(navigation))return;
   // Finds the employee's department entry and the matching module; the department value
   // "services" maps to the "utilities" module code. If no department entry matches,
   // departmentTitle stays null. The department and module names in both languages are collected
   // to recognize which organ stands for the department.
   var organs=permissions.Organs;var department=DalmeTixManagement.AccessPanel.Departments.FirstOrDefault(item=>item.Value==permissions.Department);var module=WorkModules.Catalog.FirstOrDefault(item=>item.Code==(permissions.Department=="services"?"utilities":permissions.Department));var departmentTitle=department.Value==null?null:T(department.Mk,department.En);var departmentLabels=new[]{department.Mk,department.En,module.Albanian,module.English};employeePages.Clear();var fallbackUtilities=permissions.Department=="services";
   // If the department has a title but none of the employee's organs carries one of its names, a
   // page without an organ is added for it. For "services" this page uses the utilities route.
   if(departmentTitle!=null&&!organs.Any(organ=>organ.Names.Any(name=>departmentLabels.Contains(name,StringComparer.OrdinalIgnoreCase))))employeePages.Add(fallbackUtilities?"dalmetix-utilities":"employee-department",new(departmentTitle,module.Glyph,null));
   foreach(var organ in organs.OrderBy(item=>item.Title(language.Code),StringComparer.CurrentCultureIgnoreCase))
   {var matchesDepartment=departmentTitle!=null&&organ.Names.Any(name=>departmentLabels.Contains(name,StringComparer.OrdinalIgnoreCase));var routeId=fallbackUtilities&&matchesDepartment&&!employeePages.ContainsKey("dalmetix-utilities")?"dalmetix-utilities":"employee-organ:"+organ.OrganId.ToString("D");employeePages.Add(routeId,new(matchesDepartment?departmentTitle!:organ.Title(language.Code),matchesDepartment?module.Glyph:null,organ.OrganId));}
   if(permissions.CanOpenCases)employeePages.Add("dalmetix-cases",new(T("Предмети","Cases"),null,null));if(permissions.DirectoryKinds.Contains("resident"))employeePages.Add("dalmetix-residents",new(T("Жители","Residents"),null,null));if(permissions.DirectoryKinds.Contains("household"))employeePages.Add("dalmetix-households",new(T("Домаќинства","Households"),null,null));if(permissions.DirectoryKinds.Contains("company"))employeePages.Add("dalmetix-companies",new(T("Фирми","Companies"),null,null));
   // The menu is rebuilt from scratch. The overview entry is added only when at least one page
   // exists, and each page uses the module glyph when it has one.
   navigation.MenuItems.Clear();if(employeePages.Count>0)navigation.MenuItems.Add(new NavigationViewItem{Content=T("Преглед","Overview"),Tag="Преглед",Icon=new SymbolIcon(Symbol.Home)});foreach(var(id,page)in employeePages)navigation.MenuItems.Add(new NavigationViewItem{Content=page.Title,Tag=id,Icon=page.Glyph is null?new SymbolIcon(id=="dalmetix-cases"?Symbol.Document:Symbol.Folder):WorkModules.Icon(page.Glyph)});
   // With no pages, section becomes empty, so nothing is selected or routed.
   if(employeePages.Count==0){section="";workspaceContent.Children.Clear();ShowEmployeeMessage(T("Немаш доделен работен пристап.","No work access has been assigned."));return;}
   // A section carried over from sign-in that this employee cannot open falls back to the
   // overview. The overview entry exists here, because the zero-page case has already returned.
   if(!employeePages.ContainsKey(section))section="Преглед";navigation.SelectedItem=navigation.MenuItems.OfType<NavigationViewItem>().First(item=>Equals(item.Tag,section));RenderWorkspaceContent();
  }catch(OperationCanceledException)when(lifetime.IsCancellationRequested)
  {
  }catch(XNetApiException exception)when(exception.Code is"dalmetix-access-required"or"invalid-credentials")
  {
   // Rejected access or credentials mean the grant changed; the user is told to sign in again and
   // no retry is offered.
   if(closed||!ReferenceEquals(signedInUser,user)||!body.Children.Contains(navigation))return;workspaceContent.Children.Clear();ShowEmployeeMessage(T("Пристапот е променет. Најави се повторно.","Your access has changed. Sign in again."));
  }catch(Exception exception)when(exception is XNetApiException or HttpRequestException or JsonException or OperationCanceledException)
  {
   // Other failures offer a retry button that runs this whole load again for the same pane and
   // user.
   if(closed||!ReferenceEquals(signedInUser,user)||!body.Children.Contains(navigation))return;workspaceContent.Children.Clear();ShowEmployeeMessage(T("Овластувањата не се достапни.","Permissions are unavailable."),async()=>await LoadEmployeeWorkspaceAsync(navigation,user));
  }
 }
 private void RenderEmployeePage(XNetUser user,XNetAccess access)
 {
  // Any section not in the employee's pages is refused here, including the overview.
  // RenderWorkspaceContent catches the overview earlier for every role except council chair.
  if(!employeePages.TryGetValue(section,out var page)){ShowEmployeeMessage(T("Немаш овластување за овој приказ.","You do not have access to this view."));return;}
  var model=new StructureWorkspace(access.MunicipalityCode,api.SendAsync);
  if(section=="dalmetix-utilities")
  {
   // Department heads get the full utilities workspace with sub-navigation. Other employees get
   // the utilities panel, and only when the page has an organ also an action that opens that
   // organ's team with a button back to this page.
   if(access.Role=="department_head"){OpenUtilitiesWorkspace(model,user.UserId,page.OrganId);return;}void back(object? _,RoutedEventArgs __){RenderWorkspaceContent();}Action? action=null;if(page.OrganId is{}utilityOrgan)action=()=>{workspaceContent.Children.Clear();Grid workspace=new();workspace.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});workspace.RowDefinitions.Add(new RowDefinition());var retreat=Button(T("Назад кон комунално","Back to municipal services"),back);retreat.Margin=new(24,12,0,0);workspace.Children.Add(retreat);var staff=new MunicipalTeamPanel(model,language,user.UserId,false,[],lifetime.Token,utilityOrgan);Grid.SetRow(staff.View,1);workspace.Children.Add(staff.View);workspaceContent.Children.Add(workspace);staff.OpenAsync();};workspaceContent.Children.Add(new MunicipalUtilitiesPanel(model,language,action,access.Role=="department_head").View);return;
  }
  if(section=="dalmetix-cases"){workspaceContent.Children.Add(new CasesPanel(model,language).View);return;}
  if(MunicipalDirectoryPanel.IsSection(section)){OpenMunicipalDirectory(access);return;}
  // Organ pages open that organ's team panel; a department page without an organ gets the
  // placeholder card below.
  if(page.OrganId is{}organId){var panel=new MunicipalTeamPanel(model,language,user.UserId,false,[],lifetime.Token,organId);workspaceContent.Children.Add(panel.View);panel.OpenAsync();return;}
  var empty=new StackPanel{Spacing=8,Margin=new(24)};empty.Children.Add(Text(page.Title,22,"#E9EFEC",true));empty.Children.Add(Text(T("За овој сектор сè уште нема поврзани оперативни податоци.","Operational data is not yet connected for this department."),14,Muted));workspaceContent.Children.Add(Card(empty,0));
 }
 private void ShowEmployeeMessage(string message,Func<Task>?retry=null)
 {
  var panel=new StackPanel{Padding=new(24),Spacing=12};panel.Children.Add(Text(message,16));if(retry!=null)panel.Children.Add(Button(T("Обиди се повторно","Retry"),async(_,_)=>await retry()));workspaceContent.Children.Add(panel);
 }
 private void OpenMunicipalDirectory(XNetAccess access)
 {
  // Only a mayor viewing residents or households gets a switch; it flips between the two sections
  // and re-renders.
  var canSwitch=access.Role=="mayor"&&section is "dalmetix-residents" or "dalmetix-households";
  workspaceContent.Children.Add(new MunicipalDirectoryPanel(new(access.MunicipalityCode,api.SendAsync),language,section,CityName,!canSwitch?null:()=>{section=section=="dalmetix-residents"?"dalmetix-households":"dalmetix-residents";RenderWorkspaceContent();}).View);
 }
 private void OpenMunicipalOverview(XNetAccess access)
 {
  // A department head with a utilities page gets utility features on the overview; for a mayor
  // they are always on.
  var model=new StructureWorkspace(access.MunicipalityCode,api.SendAsync);bool overviewUtilities=access.Role=="department_head"&&employeePages.TryGetValue("dalmetix-utilities",out var utilities);
  // The first callback opens a directory filtered to a settlement, with a back button to the
  // overview. The second callback, given only to department heads with a utilities page, selects
  // the utilities entry and opens the utilities workspace for that settlement.
  workspaceContent.Children.Add(new MunicipalOverviewPanel(model,language,false,access.Role=="mayor"|overviewUtilities,(directory,settlement)=>{workspaceContent.Children.Clear();Grid panel=new();panel.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});panel.RowDefinitions.Add(new RowDefinition());var back=Button(T("Назад кон преглед","Back to overview"),(_,_)=>RenderWorkspaceContent());back.Margin=new(24,12,0,0);panel.Children.Add(back);var opened=new MunicipalDirectoryPanel(model,language,directory,CityName,null,settlement);Grid.SetRow(opened.View,1);panel.Children.Add(opened.View);workspaceContent.Children.Add(panel);},overviewUtilities?settlement=>{if(signedInUser is not{} user||!employeePages.TryGetValue("dalmetix-utilities",out var page))return;section="dalmetix-utilities";if(workspaceNavigation is not null)workspaceNavigation.SelectedItem=workspaceNavigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item=>Equals(item.Tag,section));workspaceContent.Children.Clear();OpenUtilitiesWorkspace(model,user.UserId,page.OrganId,settlement);}:null).View);
 }
 private void OpenUtilitiesWorkspace(StructureWorkspace model,int userId,Guid? organId,string? settlement=null)
 {
  Grid work=new();NavigationView navigation=new(){PaneDisplayMode=NavigationViewPaneDisplayMode.Left,IsPaneOpen=true,OpenPaneLength=220,IsPaneToggleButtonVisible=false,IsBackButtonVisible=NavigationViewBackButtonVisible.Collapsed,IsSettingsVisible=false,AlwaysShowHeader=false,IsTitleBarAutoPaddingEnabled=false,Content=work,Background=Brush("#00000000")};
  navigation.Resources["NavigationViewExpandedPaneBackground"]=Brush("#E1262927");navigation.Resources["NavigationViewContentBackground"]=Brush("#00000000");
  void Add(string id,string title,Symbol icon){navigation.MenuItems.Add(new NavigationViewItem{Tag=id,Content=title,Icon=new SymbolIcon(icon)});}
  // The team entry exists only when an organ id is known.
  Add("overview",T("Преглед","Overview"),Symbol.Home);Add("customers",T("Корисници","Customers"),Symbol.People);Add("readings",T("Водомери и читања","Meters and readings"),Symbol.Edit);Add("tariffs",T("Ценовник","Price list"),Symbol.Tag);Add("bills",T("Сметки","Bills"),Symbol.Document);Add("payments",T("Уплати и долгови","Payments and balances"),Symbol.Shop);Add("cleanliness",T("Јавна чистота","Public cleanliness"),Symbol.Street);Add("reports",T("Извештаи","Reports"),Symbol.ViewAll);if(organId is not null)Add("team",T("Орган и позиции","Team and positions"),Symbol.Contact);
  // Selecting an entry renders its page; any tag other than overview or team is passed to the
  // utilities panel as its view.
  navigation.SelectionChanged+=(_,args)=>{if(args.SelectedItem is NavigationViewItem{Tag:string item}selected)Open(item);};
  void Open(string item)
  {
   work.Children.Clear();
   if(item=="overview")work.Children.Add(new MunicipalOverviewPanel(model,language,true,true,settlement: settlement).View);
   else if(item=="team"&&organId is{}team){var panel=new MunicipalTeamPanel(model,language,userId,false,[],lifetime.Token,team);work.Children.Add(panel.View);panel.OpenAsync();}
   else work.Children.Add(new MunicipalUtilitiesPanel(model,language,null,false,item).View);
  }
  // Selecting the first entry normally renders the overview through SelectionChanged. If that
  // produced nothing synchronously, the overview is opened directly.
  workspaceContent.Children.Add(navigation);navigation.SelectedItem=navigation.MenuItems[0];if(work.Children.Count==0)Open("overview");
 }
 private sealed record EmployeePage(string Title,string? Glyph,Guid? OrganId);
 /// <summary>
 /// Deserialized from the employee.workspace response using StructureWorkspace.Json options.
 /// </summary>
 private sealed record EmployeePermissions(string Department,bool CanOpenCases,EmployeeOrgan[] Organs,string[] DirectoryKinds);
 private sealed record EmployeeOrgan(Guid OrganId,string? Name,StructureName[] OfficialNames)
 {
  /// <summary>
  /// Official names come first and the plain Name last; both are used when matching department
  /// labels.
  /// </summary>
  internal IEnumerable<string> Names=>OfficialNames.Select(name=>name.Text).Concat(Name is null?Array.Empty<string>():new[]{Name});
  /// <summary>
  /// Title preference: the plain Name, then the official name tagged with the requested language
  /// (case-insensitive), then the first official name, otherwise "".
  /// </summary>
  internal string Title(string language)=>Name??OfficialNames.FirstOrDefault(name=>string.Equals(name.LanguageTag,language,StringComparison.OrdinalIgnoreCase))?.Text??OfficialNames.FirstOrDefault()?.Text??"";
 }
}
