/*
 * Builds the focus-fire and gear-trigger parts of a WPF assistant panel and exposes read-only
 * views over the loaded settings, such as skill-charm rules and the active hotkey bindings.
 * Control handlers write straight into the shared settings object and do nothing while settings is
 * null. The flags refreshingFocus and updatingGearTrigger are raised while code fills controls, so
 * the selection handlers do not write those programmatic changes back. SetSkills supplies
 * availableSkills, which the trigger list, rule resolution and status text all read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanvevex;
public sealed partial class JdAssistantPanel:Border{
UIElement FocusControls(){var panel=new StackPanel{Name="FocusControls"};panel.Children.Add(Label("Party / raid focus fire"));panel.Children.Add(Label("Selects the sender's target without attacking. Receivers must enable the matching group option."));foreach(var check in new[]{focusSend,focusParty,focusRaid})panel.Children.Add(check);
// The scope is stored one-based, so Party is saved as 1 and Raid as 2, and an empty selection (-1)
// is ignored.
focusSend.Click+=(_,_)=>{if(settings!=null)settings.FocusSendEnabled=focusSend.IsChecked==true;};focusParty.Click+=(_,_)=>{if(settings!=null)settings.FocusReceiveParty=focusParty.IsChecked==true;};focusRaid.Click+=(_,_)=>{if(settings!=null)settings.FocusReceiveRaid=focusRaid.IsChecked==true;};panel.Children.Add(Label("Send to"));focusScope.Items.Add(new ComboBoxItem{Content="Party"});focusScope.Items.Add(new ComboBoxItem{Content="Raid"});focusScope.SelectionChanged+=(_,_)=>{if(!refreshingFocus&&settings!=null&&focusScope.SelectedIndex>=0)settings.FocusScope=focusScope.SelectedIndex+1;};panel.Children.Add(focusScope);
// Keys are swallowed so the box only shows the formatted hotkey. Alt combinations arrive as
// Key.System, so the real key is read from SystemKey. Bare Shift, Ctrl and Alt codes, including
// the left and right variants 160–165, are ignored so a modifier alone never becomes the hotkey.
// Modifiers pack as Ctrl=1, Alt=2, Shift=4, Win=8; for example, Ctrl+Shift+F gives code 70 with
// mask 5.
panel.Children.Add(Label("Focus-fire hotkey"));panel.Children.Add(focusKey);BindMouseShortcut(focusKey,SetFocusKey);focusKey.PreviewKeyDown+=(_,e)=>{e.Handled=true;var key=e.Key==Key.System?e.SystemKey:e.Key;var code=KeyInterop.VirtualKeyFromKey(key);if(code is 16 or 17 or 18 or 160 or 161 or 162 or 163 or 164 or 165)return;Run(()=>{var m=Keyboard.Modifiers;SetFocusKey(new(code,(m.HasFlag(ModifierKeys.Control)?1:0)|(m.HasFlag(ModifierKeys.Alt)?2:0)|(m.HasFlag(ModifierKeys.Shift)?4:0)|(m.HasFlag(ModifierKeys.Windows)?8:0)));});};panel.Children.Add(Button("Clear focus-fire hotkey",()=>{if(settings!=null){settings.FocusHotkey=null;focusKey.Text="";}}));
// Any exception from the send delegate is shown as a fixed status message instead of being thrown.
panel.Children.Add(Button("Send current target",async()=>{if(SendFocus!=null){try{SetFocusStatus(await SendFocus());}catch(Exception){SetFocusStatus("Focus-fire client unavailable.");}}}));
// Splitting on '\n' and then trimming also removes '\r' from CRLF text. Blank lines are dropped
// and case-only duplicates are merged. Over 64 names, or a name over 32 characters or holding
// control characters, throws before assignment, so settings keep the last valid list.
panel.Children.Add(Label("Ignored senders (one character name per line)"));panel.Children.Add(focusBlocked);focusBlocked.TextChanged+=(_,_)=>{if(!refreshingFocus&&settings!=null)Run(()=>{var names=focusBlocked.Text.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();if(names.Count>64||names.Any(x=>x.Length>32||x.Any(char.IsControl)))throw new InvalidDataException("Maximum 64 names, 32 characters each.");settings.FocusBlockedSenders=names;});};panel.Children.Add(focusStatus);return panel;}
UIElement GearTriggerEditor(){var area=new StackPanel();var modes=new StackPanel{Orientation=Orientation.Horizontal};modes.Children.Add(gearHotkeyMode);modes.Children.Add(gearSkillMode);area.Children.Add(modes);area.Children.Add(gearTriggerSkill);area.Children.Add(Label("Gear swaps after the skill is used."));
// Hotkey mode and skill mode are exclusive: choosing hotkey mode clears the stored trigger skill,
// and skill mode clears the hotkey.
gearHotkeyMode.Click+=(_,_)=>{if(plans.SelectedItem is not JdGearPlan plan)return;plan.TriggerSkillId=null;plan.TriggerSkillName="";RefreshGearTrigger();};
gearSkillMode.Click+=(_,_)=>{if(plans.SelectedItem is not JdGearPlan plan)return;plan.Hotkey=null;RefreshGearTrigger();RefreshHotkeyText();};
// One skill can trigger at most one gear plan, checked by Id against every other plan.
// RefreshGearTrigger runs afterwards so the list matches the plan's stored trigger again.
gearTriggerSkill.SelectionChanged+=(_,_)=>{if(updatingGearTrigger||gearSkillMode.IsChecked!=true||plans.SelectedItem is not JdGearPlan plan||gearTriggerSkill.SelectedItem is not JdAvailableSkill skill)return;Run(()=>{if(settings.Plans.Any(p=>p.Id!=plan.Id&&p.TriggerSkillId==skill.Id))throw new InvalidDataException("Skill is already assigned to another gear plan.");plan.Hotkey=null;plan.TriggerSkillId=skill.Id;plan.TriggerSkillName=skill.Name;RefreshHotkeyText();});RefreshGearTrigger();};return area;}
/// <summary>
/// A null plan leaves skill mode unchecked, so hotkey mode shows as checked.
/// </summary>
void FillGearTrigger(JdGearPlan plan){gearSkillMode.IsChecked=plan?.TriggerSkillId!=null;gearHotkeyMode.IsChecked=gearSkillMode.IsChecked!=true;RefreshGearTrigger();}
void RefreshGearTrigger(){
updatingGearTrigger=true;
// The finally block clears the guard even if filling the list throws, otherwise later user
// selections would be ignored.
try
{var plan=plans.SelectedItem as JdGearPlan;var triggerSkill=gearSkillMode.IsChecked==true;gearHotkeyMode.IsEnabled=gearSkillMode.IsEnabled=plan!=null;gearShortcut.IsEnabled=plan!=null&&!triggerSkill;gearTriggerSkill.IsEnabled=plan!=null&&triggerSkill&&availableSkills!=null;
// Unavailable skills are hidden, except the plan's current trigger, which stays listed as a
// renamed copy.
var values=(availableSkills??Array.Empty<JdAvailableSkill>()).Where(s=>s.Available||s.Id==plan?.TriggerSkillId).Select(s=>s.Available?s:s with{Name=s.Name+" ["+L.T("Temporarily inactive")+"]"}).ToList();
// A saved trigger missing from the skill list gets a placeholder entry, so the selection can still
// show it.
if(plan?.TriggerSkillId is {} id&&!values.Any(s=>s.Id==id))values.Add(new(id,plan.TriggerSkillName+" ["+L.T("Saved skill unavailable")+"]"){Level=0});
// The source is replaced only when the items differ, which avoids rebuilding the dropdown on every
// refresh.
if(gearTriggerSkill.ItemsSource is not IEnumerable<JdAvailableSkill> current||!current.SequenceEqual(values))gearTriggerSkill.ItemsSource=values;
gearTriggerSkill.SelectedItem=values.FirstOrDefault(s=>s.Id==plan?.TriggerSkillId);
}
finally{updatingGearTrigger=false;}
}
void BindMouseShortcut(TextBox input,Action<JdPlanHotkey> assign){
var menu=new ContextMenu{Background=new SolidColorBrush(Color.FromRgb(14,27,35)),Foreground=Brushes.PaleGoldenrod};
// Codes 1, 2, 4, 5 and 6 are the Windows virtual keys for the mouse buttons, and 135 is F24. Each
// is saved with no modifiers after validation.
foreach(var pair in new[]{(1,"Left Click"),(2,"Right Click"),(4,"Middle Click"),(5,"Mouse 4"),(6,"Mouse 5"),(135,"Mouse 6 (map to F24)")}){var item=new MenuItem{Header=L.T(pair.Item2)};item.Click+=(_,_)=>Run(()=>{var value=new JdPlanHotkey(pair.Item1,0);value.Validate();assign(value);});menu.Items.Add(item);}
// Headers are translated again on each opening so a language change shows up. This depends on the
// menu items keeping the same order as this array.
menu.Opened+=(_,_)=>{string[] names={"Left Click","Right Click","Middle Click","Mouse 4","Mouse 5","Mouse 6 (map to F24)"};for(var i=0;i<names.Length;i++)((MenuItem)menu.Items[i]).Header=L.T(names[i]);};
input.ContextMenu=menu;
input.ToolTip=L.T("Right-click to choose a mouse button. For Mouse 6, map that button to F24 in your mouse software.");}
public FrameworkElement DragHandle=>identity;
/// <summary>
/// SkillCharm comes first, so SkillCharmRule prefers it over a SkillRules entry for the same skill.
/// </summary>
public IEnumerable<JdSkillCharmRule> AllSkillRules=>settings?.SkillRules.Prepend(settings.SkillCharm)??Enumerable.Empty<JdSkillCharmRule>();
public JdSkillCharmRule SkillCharmRule=>AllSkillRules.FirstOrDefault(x=>x.SkillId==selectedSkill);
/// <summary>
/// Yields an item only if the rule's charm key resolves in the loaded inventory, can be equipped
/// and fits the Charm slot; otherwise null.
/// </summary>
public JdInventoryItem SkillCharmItem=>ItemFor(SkillCharmRule);JdInventoryItem ItemFor(JdSkillCharmRule rule)=>inventory!=null&&rule!=null?JdItemReference.Resolve(rule.CharmKey,inventory) is {CanEquip:true} item&&item.Fits("Charm")?item:null:null;
/// <summary>
/// A rule counts once its skill is listed at all, even if that skill is marked unavailable.
/// </summary>
public IEnumerable<(JdSkillCharmRule Rule,JdInventoryItem Item)> ActiveSkillRules=>AllSkillRules.Where(x=>x.Enabled&&availableSkills?.Any(y=>y.Id==x.SkillId)==true).Select(x=>(x,ItemFor(x))).Where(x=>x.Item2!=null).Select(x=>(x.Item1,x.Item2));
public void RefreshItemDescriptions(){if(ActiveTab==1)RefreshItems();}
public int ActiveTab=>tabs.SelectedIndex;
public void SetSkills(IReadOnlyList<JdAvailableSkill> values){
// Skips the work when the language is unchanged and the list matches by sequence or both are null.
// A language change forces a refresh so translated names update.
if(skillsLanguage==L.Code&&(values==null&&availableSkills==null||values!=null&&availableSkills!=null&&values.SequenceEqual(availableSkills)))return;
// Only the visible tab is refreshed: 2 is skills, 7 is radar and 1 is gear.
skillsLanguage=L.Code;availableSkills=values;if(ActiveTab==2)RefreshSkill();if(ActiveTab==7)RefreshRadarRows();if(ActiveTab==1)RefreshGearTrigger();}
/// <summary>
/// The limit of 31 list entries plus the separate SkillCharm rule gives 32 rules per character.
/// </summary>
JdSkillCharmRule EditSkill(){if(settings==null||availableSkills?.Any(x=>x.Id==selectedSkill)!=true)return null;var existing=SkillCharmRule;if(existing!=null)return existing;if(settings.SkillRules.Count>=31)throw new InvalidDataException("Maximum 32 skill rules per character.");var rule=new JdSkillCharmRule{SkillId=selectedSkill};settings.SkillRules.Add(rule);return rule;}
/// <summary>
/// Checks run in order: rule not enabled, skill missing from the list, skill inactive, charm
/// unresolved, runtime text, and finally the default message.
/// </summary>
public void SetSkillStatus(string text){skillRuntimeStatus=text;RefreshSkillStatus();}void RefreshSkillStatus(){var value=SkillCharmRule?.Enabled==true?availableSkills?.Any(x=>x.Id==selectedSkill)==true?availableSkills?.Any(x=>x.Id==selectedSkill&&x.Available)!=true?"Rule paused: skill is temporarily inactive.":SkillCharmItem==null?"Rule paused: selected Charm is unavailable.":skillRuntimeStatus.Length>0?skillRuntimeStatus:"Rule enabled. Save to keep this change.":"Saved skill unavailable":"Choose a Charm, then enable the rule.";var localized=L.T(value);if(skillStatus.Text!=localized)skillStatus.Text=value;}
public (bool Server,bool Name,bool Level)TitleOptions=>(settings?.TitleServerName==true,settings?.TitleCharacterName==true,settings?.TitleLevel==true);
private IEnumerable<IJdPresetPlan> ShortcutPlans=>settings==null?Enumerable.Empty<IJdPresetPlan>():settings.Plans.Cast<IJdPresetPlan>().Concat(settings.CardPlans).Concat(settings.StarPlans);
public bool IsApplying{get;private set;}
/// <summary>
/// The quick toggle matching each plan's type gates its hotkey, and any plan that is neither gear
/// nor card is gated by the stars toggle. Target-cycle and focus bindings are appended after the
/// plan bindings.
/// </summary>
public IEnumerable<(Guid Id,JdPlanHotkey Hotkey)> HotkeyBindings=>ShortcutPlans.Where(x=>x.Hotkey!=null&&(x is JdGearPlan?settings.QuickGearEnabled:x is JdCardPlan?settings.QuickCardsEnabled:settings.QuickStarsEnabled)).Select(x=>(x.Id,x.Hotkey)).Concat(TargetCycleBindings).Concat(FocusBindings);
public int ProfileRoleId=>roleId;}
