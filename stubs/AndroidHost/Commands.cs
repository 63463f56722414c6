/*
 * The user's part: the commands the phone host reads from standard input, one a line, and what a
 * finger, the back key or the phone's hardware does for each. Every command is echoed as
 * "> COMMAND"; after it the host waits until the app is idle and prints the screen again. A command
 * that cannot be done (unknown, or nothing on the screen by that name) prints one line starting
 * with "?" instead of the screen. An exception the app's code throws meanwhile prints a line
 * starting with "!" (the stack trace goes to standard error), and the screen follows.
 *
 *   tap TEXT            a button, toolbar item, tab, list row (also a side-menu entry), view with a
 *                       tap gesture (by its printed text) or switch (by its caption, toggles it);
 *                       a button also as LABEL/TEXT, LABEL being the last label above it
 *   type FIELD TEXT     sets the text of an entry, editor or search bar found by its placeholder
 *                       or caption (the label just before it), then "presses enter" (Completed,
 *                       a search bar's search button); for a signature pad draws TEXT ("x,y x,y;…")
 *   pick PICKER ITEM    selects an item of a picker (by title or caption), a date
 *                       (yyyy-MM-dd) or a time (HH:mm)
 *   answer BUTTON       answers the newest alert, action sheet or prompt
 *   back                the back key: drops the phone's question (camera, picker; on the barcode
 *                       scanner page it leaves the page), else dismisses a dialog (an alert
 *                       answers false), else closes the side menu, else goes back a page (the top
 *                       modal page, or the page's own back handling, which pops its navigation)
 *   menu                opens the side menu
 *   scan TEXT, nfc TEXT, photo PATH, video PATH, file PATH, result TEXT
 *                       answers the phone's question of that kind (result: another app started
 *                       for a result gives back TEXT; nfc: the tag TEXT comes to the activity's
 *                       OnNewIntent as an NDEF_DISCOVERED intent)
 *   gps LAT LON | gps off, online, offline
 *                       the phone's position and network
 *   intent URL          a new ACTION_VIEW intent for the running activity
 *   service NAME        another app starts the app's exported service NAME (its class name)
 *   keys TEXT           a hardware scanner's key event (ACTION_MULTIPLE) with TEXT
 *   screen              prints the screen with each picker's items
 *   wait [SECONDS]      lets time pass (default 1 s), then prints the screen
 *   tree                prints the shown page's element tree with each element's type, bounds
 *                       and visibility (to see why something does not show), and after " => "
 *                       its renderer and what that set on its native views
 *                       ("=> CustomEntryRenderer > FormsEditText gravity End, input NumberFlagSigned")
 *   help, quit
 * FIELD and PICKER may be written in double quotes when they contain spaces
 * (type "User name" demo); otherwise they are the first word. Matching is without regard to case,
 * the whole printed text first, then a part of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace AndroidHost
{
    /// <summary>
    /// Reads and runs the user's commands.
    /// </summary>
    internal sealed class Commands
    {
        static readonly TargetKind[] Tappable =
        {
            TargetKind.ToolbarItem, TargetKind.Tab, TargetKind.Button, TargetKind.Row, TargetKind.Gesture, TargetKind.Switch
        };

        static readonly TargetKind[] Typeable =
        {
            TargetKind.Entry, TargetKind.Editor, TargetKind.CustomEditor, TargetKind.SearchBar, TargetKind.Signature
        };

        static readonly TargetKind[] Pickable =
        {
            TargetKind.Picker, TargetKind.DatePicker, TargetKind.TimePicker
        };

        readonly Host host;

        /// <summary>
        /// Commands for the given host.
        /// </summary>
        public Commands(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Runs one command line: echoes it, runs it, then prints the screen or what went wrong.
        /// </summary>
        /// <param name="line">The line read.</param>
        /// <returns>False when the user quits.</returns>
        public bool Run(string line)
        {
            string command = (line ?? string.Empty).Trim();
            if (command.Length == 0 || command.StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }

            Output.Line("> " + command);
            int space = command.IndexOf(' ');
            string verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : command.Substring(space + 1).Trim();

            if (verb == "quit" || verb == "exit")
            {
                return false;
            }

            string problem;
            bool listItems = false;
            try
            {
                switch (verb)
                {
                    case "tap":
                        problem = Need(rest, "tap TEXT") ?? host.OnUi(() => Tap(rest));
                        break;
                    case "type":
                        problem = TwoParts(rest, "type FIELD TEXT", true, (field, text) => host.OnUi(() => Type(field, text)));
                        break;
                    case "pick":
                        problem = TwoParts(rest, "pick PICKER ITEM", false, (picker, item) => host.OnUi(() => Pick(picker, item)));
                        break;
                    case "answer":
                        problem = Need(rest, "answer BUTTON") ?? host.OnUi(() => host.Dialogs.Answer(rest));
                        break;
                    case "back":
                        problem = host.OnUi(Back);
                        break;
                    case "menu":
                        problem = host.OnUi(OpenMenu);
                        break;
                    case "scan":
                    case "result":
                        problem = Need(rest, verb + " TEXT") ?? AnswerPhone(verb, rest);
                        break;
                    case "nfc":
                        problem = Need(rest, "nfc TEXT") ?? NeedActivity() ?? NfcTag(rest);
                        break;
                    case "photo":
                    case "video":
                    case "file":
                        problem = Need(rest, verb + " PATH") ?? FullPath(rest, out string path) ?? AnswerPhone(verb, path);
                        break;
                    case "gps":
                        problem = Gps(rest);
                        break;
                    case "online":
                    case "offline":
                        bool connected = verb == "online";
                        host.OnUi(() => Stubs.Phone.IsConnected = connected);
                        problem = null;
                        break;
                    case "intent":
                        problem = Need(rest, "intent URL") ?? NeedActivity() ?? host.OnUi(() =>
                        {
                            host.Activity.PerformNewIntent(Host.ViewIntent(rest));
                            return (string)null;
                        });
                        break;
                    case "service":
                        problem = Need(rest, "service NAME") ?? host.OnUi(() => Host.StartService(rest));
                        break;
                    case "keys":
                        problem = Need(rest, "keys TEXT") ?? NeedActivity() ?? host.OnUi(() =>
                        {
                            var keyEvent = new global::Android.Views.KeyEvent(0, rest, 0, (global::Android.Views.KeyEventFlags)0);
                            return host.Activity.PerformKeyEvent(keyEvent) ? null : "the app did not handle the keys";
                        });
                        break;
                    case "screen":
                        listItems = true;
                        problem = null;
                        break;
                    case "wait":
                        problem = Wait(rest);
                        break;
                    case "tree":
                        var tree = host.OnUi(() => Screen.Tree(Pages.Visible));
                        Output.Lines(tree.Count > 0 ? tree : new List<string> { "(no page)" });
                        return true;
                    case "help":
                        Output.Line("commands: tap TEXT | type FIELD TEXT | pick PICKER ITEM | answer BUTTON | back | menu | scan TEXT | nfc TEXT | result TEXT | photo PATH | video PATH | file PATH | gps LAT LON | gps off | online | offline | intent URL | service NAME | keys TEXT | screen | wait [SECONDS] | tree | quit");
                        return true;
                    default:
                        problem = "unknown command \"" + verb + "\" (help lists the commands)";
                        break;
                }
            }
            catch (TimeoutException e)
            {
                problem = Text.OneLine(e.Message);
            }
            catch (Exception e)
            {
                // The app's own code threw while handling the tap, the text or the key (on a phone
                // the app would crash): reported with "!", and the screen follows.
                Host.ReportCrash(e);
                problem = null;
            }

            if (problem != null)
            {
                Output.Line("? " + problem);
                return true;
            }

            host.WaitForIdle();
            host.PrintScreen(listItems);
            return true;
        }

        static string Need(string argument, string usage)
        {
            return argument.Length == 0 ? "usage: " + usage : null;
        }

        /// <summary>
        /// The full path of a file the user names (relative to the current folder); returns what
        /// is wrong with it, or null.
        /// </summary>
        static string FullPath(string name, out string path)
        {
            try
            {
                path = Path.GetFullPath(name);
                return null;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                path = null;
                return "not a file path: " + name;
            }
        }

        string NeedActivity()
        {
            return host.Activity == null ? "the app's activity was not created" : null;
        }

        /// <summary>
        /// Splits "FIELD VALUE" ("\"two words\" VALUE" when quoted) and runs the action with both.
        /// </summary>
        static string TwoParts(string rest, string usage, bool valueMayBeEmpty, Func<string, string, string> action)
        {
            string first;
            string second;
            if (rest.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = rest.IndexOf('"', 1);
                if (end < 0)
                {
                    return "usage: " + usage + " (a closing \" is missing)";
                }
                first = rest.Substring(1, end - 1);
                second = rest.Substring(end + 1).Trim();
            }
            else
            {
                int space = rest.IndexOf(' ');
                first = space < 0 ? rest : rest.Substring(0, space);
                second = space < 0 ? string.Empty : rest.Substring(space + 1).Trim();
            }

            if (first.Length == 0 || (second.Length == 0 && !valueMayBeEmpty))
            {
                return "usage: " + usage;
            }
            return action(first, second);
        }

        string Tap(string text)
        {
            var screen = Screen.Capture(host.Dialogs, false);
            var target = Text.Find(screen.Targets.Where(t => Tappable.Contains(t.Kind)), t => t.Names, text);
            if (target == null)
            {
                return "nothing to tap called \"" + text + "\"";
            }
            if (!target.Enabled)
            {
                return "\"" + target.Shown + "\" is disabled";
            }

            switch (target.Kind)
            {
                case TargetKind.ToolbarItem:
                    ((IMenuItemController)target.Element).Activate();
                    break;
                case TargetKind.Tab:
                    target.Tabs.CurrentPage = (Page)target.Element;
                    break;
                case TargetKind.Button:
                    var button = (Button)target.Element;
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case TargetKind.Row:
                    var cell = (Cell)target.Element;
                    if (target.Group >= 0)
                    {
                        target.List.NotifyRowTapped(target.Group, target.Index, cell);
                    }
                    else
                    {
                        target.List.NotifyRowTapped(target.Index, cell);
                    }
                    break;
                case TargetKind.Gesture:
                    var view = (View)target.Element;
                    foreach (var tap in Screen.TapsOf(view).ToList())
                    {
                        tap.SendTapped(view);
                    }
                    break;
                case TargetKind.Switch:
                    var toggle = (Switch)target.Element;
                    ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                    break;
            }
            return null;
        }

        string Type(string field, string text)
        {
            var screen = Screen.Capture(host.Dialogs, false);
            var target = Text.Find(screen.Targets.Where(t => Typeable.Contains(t.Kind)), t => t.Names, field);
            if (target == null)
            {
                return "no field called \"" + field + "\"";
            }
            if (!target.Enabled)
            {
                return "\"" + field + "\" is disabled or read-only";
            }

            var controller = (IElementController)target.Element;
            switch (target.Kind)
            {
                case TargetKind.Entry:
                    var entry = (Entry)target.Element;
                    if (entry.MaxLength >= 0 && text.Length > entry.MaxLength)
                    {
                        text = text.Substring(0, entry.MaxLength);
                    }
                    controller.SetValueFromRenderer(Entry.TextProperty, text);
                    entry.SendCompleted();
                    break;
                case TargetKind.Editor:
                    var editor = (Editor)target.Element;
                    controller.SetValueFromRenderer(Editor.TextProperty, Unescape(text));
                    editor.SendCompleted();
                    break;
                case TargetKind.CustomEditor:
                    controller.SetValueFromRenderer(FENDANIA.CustomEditor.TextProperty, Unescape(text));
                    break;
                case TargetKind.SearchBar:
                    var searchBar = (SearchBar)target.Element;
                    controller.SetValueFromRenderer(SearchBar.TextProperty, text);
                    ((ISearchBarController)searchBar).OnSearchButtonPressed();
                    break;
                case TargetKind.Signature:
                    ((SignaturePad.Forms.SignaturePadView)target.Element).Draw(text);
                    break;
            }
            return null;
        }

        string Pick(string pickerName, string item)
        {
            // A date and a time picker may share a caption: the item says which one is meant.
            var screen = Screen.Capture(host.Dialogs, false);
            var pickers = screen.Targets.Where(t => Pickable.Contains(t.Kind)).ToList();
            var fitting = pickers.Where(t => t.Kind == TargetKind.Picker
                || (t.Kind == TargetKind.DatePicker && TryDate(item, out _))
                || (t.Kind == TargetKind.TimePicker && TryTime(item, out _)));
            var target = Text.Find(fitting, t => t.Names, pickerName) ?? Text.Find(pickers, t => t.Names, pickerName);
            if (target == null)
            {
                return "no picker called \"" + pickerName + "\"";
            }
            if (!target.Enabled)
            {
                return "\"" + pickerName + "\" is disabled";
            }

            var controller = (IElementController)target.Element;
            switch (target.Kind)
            {
                case TargetKind.Picker:
                    var picker = (Picker)target.Element;
                    var items = picker.Items.ToList();
                    string chosen = Text.Find(items, i => new[] { i }, item);
                    if (chosen == null)
                    {
                        return "\"" + pickerName + "\" has no item \"" + item + "\" (items: " + string.Join(" | ", items) + ")";
                    }
                    controller.SetValueFromRenderer(Picker.SelectedIndexProperty, items.IndexOf(chosen));
                    break;
                case TargetKind.DatePicker:
                    var datePicker = (DatePicker)target.Element;
                    if (!TryDate(item, out DateTime date))
                    {
                        return "not a date: \"" + item + "\" (write yyyy-MM-dd)";
                    }
                    if (date.Date < datePicker.MinimumDate || date.Date > datePicker.MaximumDate)
                    {
                        return "the date " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " is out of the picker's range";
                    }
                    controller.SetValueFromRenderer(DatePicker.DateProperty, date.Date);
                    break;
                case TargetKind.TimePicker:
                    if (!TryTime(item, out TimeSpan time))
                    {
                        return "not a time: \"" + item + "\" (write HH:mm)";
                    }
                    controller.SetValueFromRenderer(TimePicker.TimeProperty, time);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Reads a date as the user writes it: yyyy-MM-dd (also d.M.yyyy and M/d/yyyy).
        /// </summary>
        static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "d.M.yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Reads a time of day as the user writes it: HH:mm (also H:mm and with seconds).
        /// </summary>
        static bool TryTime(string text, out TimeSpan time)
        {
            return TimeSpan.TryParseExact(text, new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" }, CultureInfo.InvariantCulture, out time)
                && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
        }

        string Back()
        {
            // The camera, a picker or the NFC antenna asking is on top and takes the key; but when
            // the camera is the scanner page itself, back leaves that page (which withdraws its
            // question), as on a phone.
            if (Stubs.Phone.Pending != null && !(Pages.Visible is ZXing.Net.Mobile.Forms.ZXingScannerPage))
            {
                Stubs.Phone.Cancel();
                return null;
            }
            if (host.Dialogs.Dismiss())
            {
                return null;
            }

            Page modal = Pages.TopModal;
            FlyoutPage flyout = Pages.Flyout;
            if (modal == null && flyout != null && flyout.IsPresented)
            {
                ((IElementController)flyout).SetValueFromRenderer(FlyoutPage.IsPresentedProperty, false);
                return null;
            }

            Page top = modal ?? Pages.Root;
            if (top == null)
            {
                return "there is no page to go back from";
            }
            if (top.SendBackButtonPressed())
            {
                return null;
            }
            if (modal != null)
            {
                Pages.Root.Navigation.PopModalAsync();
                return null;
            }
            return "nothing to go back to (Android would leave the app here)";
        }

        string OpenMenu()
        {
            FlyoutPage flyout = Pages.Flyout;
            if (flyout == null || flyout.Flyout == null)
            {
                return "the app has no side menu";
            }
            if (Pages.TopModal != null)
            {
                return "the side menu is under a modal page";
            }
            ((IElementController)flyout).SetValueFromRenderer(FlyoutPage.IsPresentedProperty, true);
            return null;
        }

        string AnswerPhone(string kind, string value)
        {
            var pending = Stubs.Phone.Pending;
            bool answered = host.OnUi(() => Stubs.Phone.Answer(kind, value));
            if (answered)
            {
                return null;
            }
            return pending == null
                ? "the phone is not asking for anything (no " + kind + " expected)"
                : "the phone asks for " + pending.Kind + ", not " + kind;
        }

        /// <summary>
        /// A tag held to the phone while the app waits for one: Android hands it to the activity
        /// as an NDEF_DISCOVERED intent with the tag (here its name).
        /// </summary>
        string NfcTag(string name)
        {
            if (Stubs.Phone.Pending?.Kind != "nfc")
            {
                // Says what the phone waits for instead (nothing of kind "nfc" is answered).
                return AnswerPhone("nfc", name);
            }
            return host.OnUi(() =>
            {
                host.Activity.PerformNewIntent(new global::Android.Content.Intent(global::Android.Nfc.NfcAdapter.ActionNdefDiscovered)
                    .PutExtra(global::Android.Nfc.NfcAdapter.ExtraTag, name));
                return (string)null;
            });
        }

        string Gps(string rest)
        {
            if (string.Equals(rest, "off", StringComparison.OrdinalIgnoreCase))
            {
                host.OnUi(() => Stubs.Phone.Location = null);
                return null;
            }

            var parts = rest.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
            {
                return "usage: gps LAT LON (e.g. gps 50.0875 14.4214) or gps off";
            }
            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            {
                return "not a position: " + rest;
            }
            host.OnUi(() => Stubs.Phone.Location = (latitude, longitude));
            return null;
        }

        static string Wait(string rest)
        {
            double seconds = 1;
            if (rest.Length > 0
                && (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0 || seconds > 600))
            {
                return "usage: wait [SECONDS] (0 to 600)";
            }
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return null;
        }

        /// <summary>
        /// A typed "\n" stands for a line break in a multi-line field.
        /// </summary>
        static string Unescape(string text)
        {
            return text.Replace("\\n", "\n");
        }
    }
}
