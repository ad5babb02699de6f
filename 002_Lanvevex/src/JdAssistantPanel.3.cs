/*
 * Builds a draggable WPF assistant panel in code: the constructor lays out a title bar, a status
 * line and a tab control, then fills nine tabs from page-builder methods. The readonly fields hold
 * the controls those pages place and read, so every page shares one set of instances. The mutable
 * fields hold the panel's state. The injected plan callbacks and the opacity action are kept for
 * the pages to call. Small static helpers give buttons, labels, pages and tabs a shared look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanvevex;

public sealed partial class JdAssistantPanel : Border
{
    /// <summary>
    /// The title text uses a size-all cursor and a drag tooltip, and trims with an ellipsis so a
    /// long name cannot push the Close button off the bar.
    /// </summary>
    readonly TextBlock identity=new(){ToolTip="Drag to move",Cursor=Cursors.SizeAll,Name="Code",TextTrimming=TextTrimming.CharacterEllipsis,FontSize=18,FontWeight=FontWeights.Normal,Foreground=new SolidColorBrush(Color.FromRgb(193,181,116))},
        status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0),Foreground=Brushes.LightSteelBlue},
        buffDetail=Label("Select a buff to read its description."),buffState=Label("Waiting for buffs."),focusStatus=Label("Focus fire disabled."),skillStatus=Label("Choose a Charm, then enable the rule."),cardStatus=Label("Waiting for cards."),
        activeCardsLabel=Label("Active formation"),bagCardsLabel=Label("Card bag"),radarRangeText=Label("Radar range"),radarState=Label("Waiting for nearby players."),
        starInfo=Label("Select a star to inspect its properties."),starState=Label("Waiting for stars."),nearbyStatus=Label("Nearby players"),targetState=Label("No player target."),targetDetail=Label("Select a buff to read its description.");
    /// <summary>
    /// Both buttons share the GearTrigger group name, so checking one unchecks the other: gear
    /// switching uses either the hotkey or the skill trigger.
    /// </summary>
    readonly RadioButton gearHotkeyMode=new(){Content="Hotkey trigger",GroupName="GearTrigger",Foreground=Brushes.PaleGoldenrod,Margin=new Thickness(0,4,12,4)},
        gearSkillMode=new(){Content="Skill trigger",GroupName="GearTrigger",Foreground=Brushes.PaleGoldenrod,Margin=new Thickness(0,4,0,4)};
    readonly ComboBox focusScope=new(){Name="FocusScope"}, gearTriggerSkill=new(){Name="GearTriggerSkill",DisplayMemberPath="Name", MaxDropDownHeight=240};
    /// <summary>
    /// These shortcut and hotkey boxes are read-only, so their text can only be set from code, not
    /// typed in.
    /// </summary>
    readonly TextBox notes=new(){MaxLength=2000,AcceptsReturn=true,Height=65,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},
        focusKey=new(){IsReadOnly=true,Name="FocusHotkey"},focusBlocked=new(){AcceptsReturn=true,Height=75,MaxLength=2200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Name="FocusBlocked"}, cardPlanName=new(){MaxLength=64}, cardShortcut=new(){IsReadOnly=true,Name="CardShortcut"}, planName=new(){MaxLength=64}, gearShortcut=new(){IsReadOnly=true,Name="GearShortcut"}, starName=new(){MaxLength=64,Name="StarPlanName"}, starShortcut=new(){IsReadOnly=true,Name="StarShortcut"},cycleKey=new(){IsReadOnly=true,Name="TargetCycleHotkey"};
    /// <summary>
    /// The opacity range stops at .65 so the panel cannot become nearly invisible. The radar range
    /// snaps to multiples of 10 between 10 and 500, so a drag to 237 lands on 240.
    /// </summary>
    readonly Slider opacity=new(){Minimum=.65,Maximum=1,Value=.96,Width=250,HorizontalAlignment=HorizontalAlignment.Left},
        radarRange=new(){Minimum=10,Maximum=500,TickFrequency=10,IsSnapToTickEnabled=true,Width=260,HorizontalAlignment=HorizontalAlignment.Left};
    readonly ListBox plans=new(){Name="GearPlans",MinHeight=170,DisplayMemberPath="DisplayName"},buffCatalogList=new(){Name="BuffCatalog",DisplayMemberPath="Name",Height=135},trackedBuffList=new(){Name="TrackedBuffs",DisplayMemberPath="Name",Height=85},
        activeBuffList=new(){Name="ActiveBuffs",Height=170},activeCards=new(){Name="ActiveCards",Height=180},bagCards=new(){Name="BagCards",Height=180},cardPlans=new(){Name="CardPlans",DisplayMemberPath="DisplayName",Height=180},
        starPlans=new(){Name="StarPlans",DisplayMemberPath="DisplayName",Height=100},
        radarPlayers=new(){Name="RadarPlayers",Height=230},nearbyList=new(){Name="NearbyPlayers",DisplayMemberPath="Label",Height=120},savedTargets=new(){Name="SavedTargets",Height=100},targetActive=new(){Name="TargetActiveBuffs",Height=150},targetCatalog=new(){Name="TargetBuffCatalog",DisplayMemberPath="Name",Height=120},
        targetTracked=new(){Name="TargetTrackedBuffs",DisplayMemberPath="Name",Height=85};
    /// <summary>
    /// Four star-map lists named StarMap0 to StarMap3. Each index matches the same index in
    /// starHeaders below.
    /// </summary>
    readonly ListBox[]starMaps=Enumerable.Range(0,4).Select(i=>new ListBox{Name="StarMap"+i,Height=210}).ToArray();
    readonly TextBox buffSearch=new(){Name="BuffSearch"}, targetSearch=new(),nearbySearch=new(){Name="NearbySearch"},savedTargetName=new(){Name="SavedTargetName",MaxLength=64};
    readonly CheckBox buffHudEnabled=new(){Name="BuffHudEnabled",Content="Show buff HUD",Margin=new Thickness(0,8,0,8)},essentialBuffs=new(){Content="Essential buffs only",Margin=new Thickness(0,8,0,8)},focusSend=new(){Content="Enable focus-fire sending"},focusParty=new(){Content="Accept party focus commands"},focusRaid=new(){Content="Accept raid focus commands"},
        skillGear=new(){Name="SkillGearEnabled",Content="Enable skill-triggered gear switching",Margin=new Thickness(0,8,0,8)},quickGear=new(){Name="QuickGearEnabled",Content="Enable quick gear switching",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,8,0,8)},
        quickCards=new(){Name="QuickCardsEnabled",Content="Enable quick card switching",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,8,0,8)},
        titleServer=new(){Name="TitleServerName",Content="Show server name in game title",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,6,0,6)},titleCharacter=new(){Name="TitleCharacterName",Content="Show character name in game title",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,6,0,6)},titleLevel=new(){Name="TitleLevel",Content="Show level in game title",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,6,0,6)},skillEnabled=new(){Content="Enable skill Charm rule",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,16,0,12)},targetHudEnabled=new(){Name="TargetBuffHudEnabled",Content="Show target buff HUD",Margin=new Thickness(0,8,0,8)},
        gearChatMessages=new(){Content="Show gear switching messages in chat",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,8,0,8)},
        radarEnabled=new(){Name="RadarEnabled",Content="Enable combat radar"},radarDistance=new(){Content="Show player distance"},radarClass=new(){Content="Show player class"},radarFilters=new(){Content="Use target filters for radar"},radarRelationship=new(){Content="Show battle relationship"},radarServer=new(){Content="Show home server"},radarPets=new(){Content="Show pets"},
        radarSummons=new(){Content="Show summons"},quickStars=new(){Name="QuickStarsEnabled",Content="Enable quick star switching",Foreground=new SolidColorBrush(Color.FromRgb(199,200,183)),Margin=new Thickness(0,8,0,8)},
        cycleEnabled=new(){Content="Enable target cycling"};
    readonly ComboBox targetPriority=new(){Name="TargetPriority"};
    readonly ComboBox statTitle=new(){Name="UsedStatTitle",MinWidth=220,MaxDropDownHeight=260};
    readonly WrapPanel classFilters=new(){Name="TargetClassFilters"};
    /// <summary>
    /// The slot combo boxes are keyed by an equipment name or a numeric slot. The chosen*
    /// dictionaries beside them keep the selection for each key separately from the combo box
    /// itself.
    /// </summary>
    readonly Dictionary<string,ComboBox> equipment=new();
    readonly Dictionary<int,ComboBox> wardrobeSlots=new(),cardSlots=new(),starChoices=new();
    readonly Dictionary<string,string> chosenItems=new();
    readonly Dictionary<int,int> chosenWardrobe=new();
    readonly Dictionary<int,string> chosenCards=new(),chosenStars=new();
    readonly ComboBox petEffect=new(){Name="PetEffect",MinWidth=140},skillChoice=new(){Name="SkillChoice",MinWidth=260},skillCharm=new(){Name="SkillCharm",MinWidth=260,MaxDropDownHeight=260};
    readonly TabControl tabs=new(){Background=Brushes.Transparent,BorderThickness=new Thickness(0)};
    readonly CheckBox savedTargetsOnly=new(){Name="SavedTargetsOnly",Content="Target saved players only"};
    Dictionary<string,JdStarItem>summaryStarReferences=new();
    JdPresetGate presetGate=new(null);
    int selectedSkill=8859;
    string skillRuntimeStatus="",inventoryLanguage="",wardrobeLanguage="",titlesLanguage="",skillsLanguage="",cardLanguage="";
    IReadOnlyList<JdTargetClass>targetClasses=[];
    Dictionary<int,string>targetClassNames=new();
    string classLayoutKey="";
    Dictionary<int,string>activeStarReferences=new();
    StarGroup[]starGroups=[];
    /// <summary>
    /// Star group lookup by reference uses an ordinal comparer, so keys must match exactly,
    /// including case.
    /// </summary>
    Dictionary<string,StarGroup>starGroupsByReference=new(StringComparer.Ordinal);
    Dictionary<int,StarGroup[]>starGroupsByGrade=new();
    Dictionary<int,string>starChoiceSelection=new();
    Dictionary<string,string>starDescriptions=new();
    IReadOnlyDictionary<int,string>starSkillNames=new Dictionary<int,string>();
    int starChoiceRevision=-1;
    string starCatalogLanguage="";
    /// <summary>
    /// The plan callbacks are optional and may be null. Each returns a task whose string result is
    /// a message for the caller to show.
    /// </summary>
    readonly Func<JdStarPlan,Task<string>>? applyStarPlan;
    readonly Func<JdGearPlan,Task<string>>? applyPlan;
    readonly Func<JdCardPlan,Task<string>>? applyCardPlan;
    readonly Action<double> changeOpacity;
    readonly TextBlock starSummaryState=Label("Current star configuration");
    readonly ListBox starEffects=new(){Name="StarEffectSummary",Height=140},starSkills=new(){Name="StarSkillSummary",Height=140},starBag=new(){Name="StarBag",Height=210};
    readonly TextBlock[]starPlanHeaders=new TextBlock[4];
    /// <summary>
    /// One gold-tinted header per star map, built the same way as starMaps so the indices line up.
    /// </summary>
    readonly TextBlock[]starHeaders=Enumerable.Range(0,4).Select(_=>new TextBlock{Margin=new Thickness(0,8,0,6),Foreground=Brushes.DarkKhaki}).ToArray();
    string[]radarLines=[];

    /// <summary>
    /// Only close and changeOpacity are required. close is wired to the Close button, and the three
    /// apply callbacks default to null.
    /// </summary>
    public JdAssistantPanel(Action close,Action<double> changeOpacity,Func<JdGearPlan,Task<string>>? applyPlan=null,Func<JdCardPlan,Task<string>>? applyCardPlan=null,Func<JdStarPlan,Task<string>>? applyStarPlan=null)
    {
        // The callbacks are stored before any page is built, so a page builder can capture them
        // while constructing its controls.
        this.applyStarPlan=applyStarPlan;this.applyPlan=applyPlan;this.applyCardPlan=applyCardPlan;this.changeOpacity=changeOpacity;
        Padding=new Thickness(12);
        CornerRadius=new CornerRadius(3);
        // Alpha 246 of 255 leaves the background almost opaque over the game view.
        Background=new SolidColorBrush(Color.FromArgb(246,9,20,28));
        BorderBrush=new SolidColorBrush(Color.FromRgb(42,79,106));
        BorderThickness=new Thickness(2,2,2,1);
        // Setting the inherited font on the panel gives every descendant Tahoma at 13 unless a
        // control overrides it.
        TextElement.SetFontFamily(this,new FontFamily("Tahoma"));TextElement.SetFontSize(this,13);
        // The theme is merged into this element's resources rather than the application's, so its
        // styles reach only this panel's subtree.
        Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/LANVEVEX Launcher;component/JdAssistantTheme.xaml",UriKind.Relative)});
        var root=new DockPanel();Child=root;
        var bar=new DockPanel{Background=new LinearGradientBrush(Color.FromRgb(20,48,68),Color.FromRgb(9,23,32),90),Margin=new Thickness(0,0,0,8)};
        // The bar must be docked to the top before the later children are added. The DockPanel
        // fills its last child with the space left over.
        DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
        // The Close button is docked right and added before identity, so identity, as the bar's
        // last child, takes the remaining width.
        var closeButton=Button("Close  [End]",close);DockPanel.SetDock(closeButton,Dock.Right);bar.Children.Add(closeButton);bar.Children.Add(identity);
        // The status line is docked to the bottom before tabs is added. Tabs, as the last child,
        // then fills the middle.
        DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);root.Children.Add(tabs);
        // SelectionChanged is a bubbling routed event, so lists and combo boxes inside the pages
        // also raise it here. The Source check ignores those. The indices follow the AddTab order
        // below: 1 is Gear plans, 2 Charms and 7 Radar. Reordering the tabs means updating these
        // numbers.
        tabs.SelectionChanged+=(_,e)=>{if(!ReferenceEquals(e.Source,tabs))return;if(ActiveTab==1){RefreshItems();RefreshTitles();RefreshWardrobe();RefreshGearTrigger();}if(ActiveTab==2)RefreshSkill();if(ActiveTab==7)RefreshRadarRows();};
        // Each page builder runs here, once, in tab order. The order decides the indices used by
        // the selection handler above.
        AddTab(tabs,"Character",CharacterPage());AddTab(tabs,"Gear plans",GearPage());AddTab(tabs,"Charms",SkillsPage());AddTab(tabs,"Cards",CardsPage());AddTab(tabs,"Stars",StarsPage());AddTab(tabs,"Buffs",BuffsPage());AddTab(tabs,"Targets",TargetsPage());AddTab(tabs,"Radar",RadarPage());AddTab(tabs,"Settings",SettingsPage());
    }

    static Button Button(string text,Action action)
    {
        // The right and bottom margins space buttons placed in rows or wrap panels without extra
        // containers.
        var b=new Button{Content=text,Padding=new Thickness(10,4,10,4),Margin=new Thickness(0,0,6,6)};
        // The click arguments are discarded, so action gets no information about the sender.
        b.Click+=(_,_)=>action();return b;
    }
    /// <summary>
    /// The colour test is an exact string match. A heading whose text changes even slightly falls
    /// back to the teal colour.
    /// </summary>
    static TextBlock Label(string text) =>
        new(){Text=text,Foreground=new SolidColorBrush(text is "Wardrobe" or "Quick switching" or "Game window title" or "Window opacity" or "Active formation" or "Card bag" ? Color.FromRgb(193,181,116) : Color.FromRgb(107,184,187)),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,4)};
    /// <summary>
    /// Page() returns a plain StackPanel with a shared margin. AddTab then wraps it in a scroll
    /// viewer.
    /// </summary>
    static StackPanel Page()=>new(){Margin=new Thickness(4,8,4,6)};
    static void AddTab(TabControl tabs,string title,UIElement content)
    {
        // A DockPanel page is placed as it stands and gets the tab's bounded height. Every other
        // page is wrapped in a vertical ScrollViewer. Horizontal scrolling is disabled so wrapped
        // text keeps to the tab width instead of growing sideways.
        tabs.Items.Add(new TabItem{Header=title,Content=content is DockPanel?content:new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}});
    }
}
