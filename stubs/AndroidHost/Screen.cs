/*
 * The phone's screen as text. Walks the page the phone shows (see Pages) and prints, one thing a
 * line: the title, the toolbar items, the tabs, then the page's content in order, then the dialogs
 * and the phone's question that wait for the user. While printing it notes every thing the user can
 * act on (a target) with the names it can be found by, for the commands.
 *
 * Format (a test reads it):
 *   == TITLE ==                     first line; the shown page's title (a tabbed page's own title
 *                                   when it has one)
 *   toolbar: (A) (B)                primary toolbar items of the shown page and its containers
 *                                   (an item without text shows its icon's name; two items with
 *                                   one text add their icons' names: (Edit/edit) (Edit/actions))
 *   more: (C)                       secondary toolbar items
 *   tabs: *Current* | Other         tabs of a tabbed page, the current one between stars
 *   text                            a label, one line per line of its text
 *   (Text)                          a button, or a view with a tap gesture (its texts)
 *   {image}                         an image with a tap gesture
 *   [placeholder: text]             an entry (password masked with *), an editor (line breaks as \n)
 *   [search: text]                  a search bar
 *   [x] caption / [ ] caption       a switch; its caption is the label printed just before it
 *   <title: selected item>          a picker (the "screen" command adds "  items: a | b | c")
 *   <2024-05-31> / <14:30>          a date picker / a time picker
 *   {signature: N strokes}          a signature pad (its caption and clear button follow)
 *   {barcode FORMAT: value (bitmap WxH)}
 *                                   a barcode view; the bitmap its renderer drew, when it drew one
 *   {web: address or text}          a web view
 *   ... busy                        a running activity indicator
 *   progress 40%                    a progress bar
 *   # header                        a list's group header
 *   - text | text                   a list row (the texts of its cell)
 *   ALERT title: message [Accept] [Cancel]
 *   ACTIONS title: [button] [button] [Cancel]
 *   PROMPT title: message [placeholder: text] [Accept] [Cancel]
 *   phone asks: KIND – prompt       the camera, a picker or the NFC antenna waits for the user
 *   ==                              last line
 * A thing that is disabled ends with " #disabled", a read-only field with " #readonly". Invisible
 * things (IsVisible false, or under an invisible parent) are left out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace AndroidHost
{
    /// <summary>
    /// What a target is.
    /// </summary>
    internal enum TargetKind
    {
        /// <summary>A button.</summary>
        Button,
        /// <summary>A toolbar item.</summary>
        ToolbarItem,
        /// <summary>A tab of a tabbed page.</summary>
        Tab,
        /// <summary>A list row.</summary>
        Row,
        /// <summary>A view with a tap gesture recognizer.</summary>
        Gesture,
        /// <summary>A switch.</summary>
        Switch,
        /// <summary>An entry.</summary>
        Entry,
        /// <summary>An editor.</summary>
        Editor,
        /// <summary>The phone UI's CustomEditor (a multi-line text field).</summary>
        CustomEditor,
        /// <summary>A search bar.</summary>
        SearchBar,
        /// <summary>A signature pad.</summary>
        Signature,
        /// <summary>A picker.</summary>
        Picker,
        /// <summary>A date picker.</summary>
        DatePicker,
        /// <summary>A time picker.</summary>
        TimePicker,
    }

    /// <summary>
    /// Something on the screen the user can act on.
    /// </summary>
    internal sealed class Target
    {
        /// <summary>What it is.</summary>
        public TargetKind Kind { get; set; }

        /// <summary>The text printed for it.</summary>
        public string Shown { get; set; }

        /// <summary>The texts it can be found by.</summary>
        public List<string> Names { get; } = new List<string>();

        /// <summary>The element (a view, a toolbar item, a tab's page, a list's cell).</summary>
        public Element Element { get; set; }

        /// <summary>Whether it reacts to the user.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>A row's list.</summary>
        public ListView List { get; set; }

        /// <summary>A row's group index (-1 when the list is not grouped).</summary>
        public int Group { get; set; } = -1;

        /// <summary>A row's index (in its group when grouped).</summary>
        public int Index { get; set; }

        /// <summary>A tab's tabbed page.</summary>
        public TabbedPage Tabs { get; set; }
    }

    /// <summary>
    /// One printed screen and its targets.
    /// </summary>
    internal sealed class Screen
    {
        readonly List<string> lines = new List<string>();
        readonly List<Target> targets = new List<Target>();
        readonly bool listItems;
        string caption;
        string lastFieldCaption;
        string lastLabel;

        Screen(bool listItems)
        {
            this.listItems = listItems;
        }

        /// <summary>
        /// The printed lines.
        /// </summary>
        public IReadOnlyList<string> Lines
        {
            get { return lines; }
        }

        /// <summary>
        /// The things the user can act on, in printed order.
        /// </summary>
        public IReadOnlyList<Target> Targets
        {
            get { return targets; }
        }

        /// <summary>
        /// Reads the screen (on the UI thread).
        /// </summary>
        /// <param name="dialogs">The dialogs waiting for the user.</param>
        /// <param name="listItems">Whether to list each picker's items.</param>
        public static Screen Capture(Dialogs dialogs, bool listItems)
        {
            var screen = new Screen(listItems);
            screen.Read(dialogs);
            return screen;
        }

        void Read(Dialogs dialogs)
        {
            var chain = Pages.VisibleChain();
            Page shown = chain.LastOrDefault();
            if (shown == null)
            {
                lines.Add("== (no page) ==");
            }
            else
            {
                string title = shown.Title;
                if (chain.Count > 1 && chain[chain.Count - 2] is TabbedPage tabbedParent && !string.IsNullOrEmpty(tabbedParent.Title))
                {
                    title = tabbedParent.Title;
                }
                lines.Add("== " + Text.OneLine(title) + " ==");
                ReadToolbar(chain);
                ReadTabs(chain);
                caption = null;
                if (shown is ContentPage contentPage)
                {
                    Walk(contentPage.Content);
                }
                else if (!Pages.IsContainer(shown))
                {
                    WalkChildren(shown);
                }
            }

            lines.AddRange(dialogs.Describe());
            var request = Stubs.Phone.Pending;
            if (request != null)
            {
                lines.Add("phone asks: " + request.Kind + " – " + Text.OneLine(request.Prompt));
            }
            lines.Add("==");
        }

        /// <summary>
        /// The element tree under a page, one element a line, indented by depth: type, bounds,
        /// "hidden" when invisible, a label's or button's text, and the element's renderer with
        /// what it set on its native views (see Renderers.Describe).
        /// </summary>
        public static List<string> Tree(Page page)
        {
            var lines = new List<string>();
            AddTree(page, 0, lines);
            return lines;
        }

        static void AddTree(Element element, int depth, List<string> lines)
        {
            if (element == null)
            {
                return;
            }
            string line = new string(' ', depth * 2) + element.GetType().Name;
            if (element is VisualElement visual)
            {
                line += string.Format(CultureInfo.InvariantCulture, " ({0:0.#},{1:0.#} {2:0.#}x{3:0.#})", visual.X, visual.Y, visual.Width, visual.Height);
                if (!visual.IsVisible)
                {
                    line += " hidden";
                }
            }
            switch (element)
            {
                case Label label:
                    line += " \"" + Text.OneLine(label.Text ?? label.FormattedText?.ToString()) + "\"";
                    break;
                case Button button:
                    line += " \"" + Text.OneLine(button.Text) + "\"";
                    break;
                case Page page:
                    line += " \"" + Text.OneLine(page.Title) + "\"";
                    break;
            }
            lines.Add(line + Renderers.Describe(element));
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                AddTree(child, depth + 1, lines);
            }
        }

        void ReadToolbar(List<Page> chain)
        {
            var items = chain.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            var primary = items.Where(i => i.Order != ToolbarItemOrder.Secondary).OrderBy(i => i.Priority).ToList();
            var secondary = items.Where(i => i.Order == ToolbarItemOrder.Secondary).OrderBy(i => i.Priority).ToList();

            // Android shows a toolbar item by its icon; two items with one text are told apart by
            // their icons' names: (Edit/edit) (Edit/actions).
            var repeated = items.GroupBy(i => Text.OneLine(i.Text), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0 && g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (primary.Count > 0)
            {
                lines.Add("toolbar: " + string.Join(" ", primary.Select(i => AddToolbarItem(i, repeated))));
            }
            if (secondary.Count > 0)
            {
                lines.Add("more: " + string.Join(" ", secondary.Select(i => AddToolbarItem(i, repeated))));
            }
        }

        string AddToolbarItem(ToolbarItem item, List<string> repeated)
        {
            string text = Text.OneLine(item.Text);
            string icon = ImageName(item.IconImageSource);
            string name = text.Length == 0 ? icon : text;
            if (text.Length > 0 && icon.Length > 0 && repeated.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                name = text + "/" + icon;
            }
            var target = new Target { Kind = TargetKind.ToolbarItem, Shown = name, Element = item, Enabled = item.IsEnabled };
            target.Names.Add(name);
            target.Names.Add(text);
            target.Names.Add(icon);
            targets.Add(target);
            return "(" + name + ")" + Flags(item.IsEnabled, false);
        }

        void ReadTabs(List<Page> chain)
        {
            var tabbed = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabbed == null)
            {
                return;
            }

            var shown = new List<string>();
            foreach (var tab in tabbed.Children)
            {
                string title = Text.OneLine(tab.Title);
                shown.Add(tab == tabbed.CurrentPage ? "*" + title + "*" : title);
                var target = new Target { Kind = TargetKind.Tab, Shown = title, Element = tab, Tabs = tabbed };
                target.Names.Add(title);
                targets.Add(target);
            }
            lines.Add("tabs: " + string.Join(" | ", shown));
        }

        void Walk(Element element)
        {
            if (element == null)
            {
                return;
            }
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }

            switch (element)
            {
                case Button button:
                    AddButton(button);
                    return;
                case Entry entry:
                    AddEntry(entry);
                    return;
                case Editor editor:
                    AddEditor(editor);
                    return;
                case SearchBar searchBar:
                    AddSearchBar(searchBar);
                    return;
                case Switch toggle:
                    AddSwitch(toggle);
                    return;
                case Picker picker:
                    AddPicker(picker);
                    return;
                case DatePicker datePicker:
                    AddDatePicker(datePicker);
                    return;
                case TimePicker timePicker:
                    AddTimePicker(timePicker);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        lines.Add("... busy");
                    }
                    return;
                case ProgressBar progressBar:
                    lines.Add("progress " + Math.Round(progressBar.Progress * 100).ToString(CultureInfo.InvariantCulture) + "%");
                    return;
                case ListView list:
                    AddList(list);
                    return;
                case WebView web:
                    AddWeb(web);
                    return;
            }

            if (element is View view && TapsOf(view).Any())
            {
                AddGesture(view);
                return;
            }

            switch (element)
            {
                case Label label:
                    AddLabel(label);
                    return;
                case Image _:
                    return;
                case FENDANIA.CustomEditor customEditor:
                    AddCustomEditor(customEditor);
                    return;
                case FENDANIA.BarcodeView barcode:
                    var bitmap = Renderers.BitmapOf(barcode);
                    lines.Add("{barcode " + barcode.BarcodeType + ": " + Text.OneLine(barcode.Barcode)
                        + (bitmap != null ? string.Format(CultureInfo.InvariantCulture, " (bitmap {0}x{1})", bitmap.Width, bitmap.Height) : string.Empty) + "}");
                    return;
                case SignaturePad.Forms.SignaturePadView pad:
                    AddSignature(pad);
                    break;
            }

            WalkChildren(element);
        }

        void WalkChildren(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child);
            }
        }

        /// <summary>
        /// The tap gesture recognizers of a view that a single tap fires.
        /// </summary>
        public static IEnumerable<TapGestureRecognizer> TapsOf(View view)
        {
            return view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1);
        }

        void AddLabel(Label label)
        {
            string text = label.Text ?? label.FormattedText?.ToString();
            var textLines = Text.Lines(text).ToList();
            lines.AddRange(textLines);
            string oneLine = Text.OneLine(text);
            if (oneLine.Length > 0 && oneLine != "*")
            {
                caption = oneLine;
                lastLabel = oneLine;
            }
        }

        void AddButton(Button button)
        {
            string name = Text.OneLine(button.Text);
            if (name.Length == 0)
            {
                name = ImageName(button.ImageSource);
            }
            lines.Add("(" + name + ")" + Flags(button.IsEnabled, false));
            var target = NewTarget(TargetKind.Button, name, button, button.IsEnabled);
            target.Names.Add(name);
            if (lastLabel != null)
            {
                // A button also answers to "Label/text", after the last label above it
                // (tap Currency/more).
                target.Names.Add(lastLabel + "/" + name);
            }
            caption = null;
        }

        void AddGesture(View view)
        {
            var texts = TextsOf(view);
            string shown;
            var target = NewTarget(TargetKind.Gesture, null, view, view.IsEnabled);
            if (texts.Count > 0)
            {
                string joined = string.Join(" ", texts);
                shown = "(" + joined + ")";
                target.Shown = joined;
                target.Names.Add(joined);
                target.Names.AddRange(texts);
            }
            else
            {
                shown = "{image}";
                target.Shown = "image";
                target.Names.Add("image");
                if (caption != null)
                {
                    target.Names.Add(caption);
                }
            }
            lines.Add(shown + Flags(view.IsEnabled, false));
            caption = null;
        }

        void AddEntry(Entry entry)
        {
            string text = entry.Text ?? string.Empty;
            if (entry.IsPassword)
            {
                text = new string('*', text.Length);
            }
            lines.Add("[" + Text.OneLine(entry.Placeholder) + ": " + Text.OneLine(text) + "]" + Flags(entry.IsEnabled, entry.IsReadOnly));
            AddField(TargetKind.Entry, entry, entry.IsEnabled && !entry.IsReadOnly, entry.Placeholder);
        }

        void AddEditor(Editor editor)
        {
            lines.Add("[" + Text.OneLine(editor.Placeholder) + ": " + Escape(editor.Text) + "]" + Flags(editor.IsEnabled, editor.IsReadOnly));
            AddField(TargetKind.Editor, editor, editor.IsEnabled && !editor.IsReadOnly, editor.Placeholder);
        }

        void AddCustomEditor(FENDANIA.CustomEditor editor)
        {
            lines.Add("[: " + Escape(editor.Text) + "]" + Flags(editor.IsEnabled, editor.IsReadOnly));
            AddField(TargetKind.CustomEditor, editor, editor.IsEnabled && !editor.IsReadOnly, null);
        }

        void AddSearchBar(SearchBar searchBar)
        {
            lines.Add("[search: " + Text.OneLine(searchBar.Text) + "]" + Flags(searchBar.IsEnabled, searchBar.IsReadOnly));
            var target = AddField(TargetKind.SearchBar, searchBar, searchBar.IsEnabled && !searchBar.IsReadOnly, searchBar.Placeholder);
            target.Names.Add("search");
        }

        void AddSignature(SignaturePad.Forms.SignaturePadView pad)
        {
            int strokes = pad.Strokes?.Count() ?? 0;
            lines.Add("{signature: " + strokes.ToString(CultureInfo.InvariantCulture) + " strokes}" + Flags(pad.IsEnabled, false));
            var target = AddField(TargetKind.Signature, pad, pad.IsEnabled, pad.CaptionText);
            target.Names.Add("signature");
        }

        Target AddField(TargetKind kind, View view, bool enabled, string placeholder)
        {
            var target = NewTarget(kind, Text.OneLine(placeholder ?? caption), view, enabled);
            if (!string.IsNullOrEmpty(placeholder))
            {
                target.Names.Add(placeholder);
            }
            if (caption != null)
            {
                target.Names.Add(caption);
            }
            lastFieldCaption = caption;
            caption = null;
            return target;
        }

        void AddSwitch(Switch toggle)
        {
            string name = caption ?? string.Empty;
            lines.Add((toggle.IsToggled ? "[x]" : "[ ]") + (name.Length > 0 ? " " + name : string.Empty) + Flags(toggle.IsEnabled, false));
            var target = NewTarget(TargetKind.Switch, name, toggle, toggle.IsEnabled);
            target.Names.Add(name.Length > 0 ? name : "switch");
            caption = null;
        }

        void AddPicker(Picker picker)
        {
            var items = picker.Items.ToList();
            string selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : string.Empty;
            lines.Add("<" + Text.OneLine(picker.Title) + ": " + Text.OneLine(selected) + ">" + Flags(picker.IsEnabled, false));
            if (listItems)
            {
                lines.Add("  items: " + string.Join(" | ", items.Select(Text.OneLine)));
            }
            AddField(TargetKind.Picker, picker, picker.IsEnabled, picker.Title);
        }

        void AddDatePicker(DatePicker picker)
        {
            lines.Add("<" + picker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ">" + Flags(picker.IsEnabled, false));
            var target = AddField(TargetKind.DatePicker, picker, picker.IsEnabled, null);
            target.Names.Add("date");
        }

        void AddTimePicker(TimePicker picker)
        {
            // A time picker right after a date picker is the time half of one date-and-time field.
            if (caption == null && targets.Count > 0 && targets[targets.Count - 1].Kind == TargetKind.DatePicker)
            {
                caption = lastFieldCaption;
            }
            lines.Add("<" + picker.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + ">" + Flags(picker.IsEnabled, false));
            var target = AddField(TargetKind.TimePicker, picker, picker.IsEnabled, null);
            target.Names.Add("time");
        }

        void AddWeb(WebView web)
        {
            string shown;
            switch (web.Source)
            {
                case UrlWebViewSource url:
                    shown = url.Url;
                    break;
                case HtmlWebViewSource html:
                    shown = Regex.Replace(html.Html ?? string.Empty, "<[^>]*>", " ");
                    shown = System.Net.WebUtility.HtmlDecode(Regex.Replace(shown, @"\s+", " ").Trim());
                    if (shown.Length == 0 && (html.Html ?? string.Empty).IndexOf("<img", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        shown = "image";
                    }
                    if (shown.Length > 200)
                    {
                        shown = shown.Substring(0, 200) + "…";
                    }
                    break;
                default:
                    shown = string.Empty;
                    break;
            }
            lines.Add("{web: " + Text.OneLine(shown) + "}");
            caption = null;
        }

        void AddList(ListView list)
        {
            caption = null;
            var controller = (IListViewController)list;
            Walk(controller.HeaderElement);
            var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count; g++)
                {
                    var group = templated.GetGroup(g);
                    var header = CellTexts(group.HeaderContent);
                    if (header.Count > 0)
                    {
                        lines.Add("# " + string.Join(" | ", header));
                    }
                    for (int i = 0; i < group.Count; i++)
                    {
                        AddRow(list, g, i, group[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < templated.Count; i++)
                {
                    AddRow(list, -1, i, templated[i]);
                }
            }
            Walk(controller.FooterElement);
            caption = null;
        }

        void AddRow(ListView list, int group, int index, Cell cell)
        {
            var texts = CellTexts(cell);
            string shown = texts.Count > 0
                ? string.Join(" | ", texts)
                : Text.OneLine(cell?.BindingContext?.ToString());
            if (shown.Length == 0)
            {
                shown = "row " + (index + 1).ToString(CultureInfo.InvariantCulture);
            }
            bool enabled = list.IsEnabled && (cell?.IsEnabled ?? true);
            lines.Add("- " + shown + Flags(enabled, false));
            var target = NewTarget(TargetKind.Row, shown, cell, enabled);
            target.List = list;
            target.Group = group;
            target.Index = index;
            target.Names.Add(shown);
            target.Names.AddRange(texts);
        }

        /// <summary>
        /// The texts a list cell shows.
        /// </summary>
        static List<string> CellTexts(Cell cell)
        {
            var texts = new List<string>();
            switch (cell)
            {
                case TextCell textCell:
                    AddText(texts, textCell.Text);
                    AddText(texts, textCell.Detail);
                    break;
                case SwitchCell switchCell:
                    AddText(texts, (switchCell.On ? "[x] " : "[ ] ") + switchCell.Text);
                    break;
                case EntryCell entryCell:
                    AddText(texts, entryCell.Label);
                    AddText(texts, entryCell.Text);
                    break;
                case ViewCell viewCell:
                    CollectTexts(viewCell.View, texts);
                    break;
            }
            return texts;
        }

        /// <summary>
        /// The texts shown inside a view (labels, buttons, fields), in order.
        /// </summary>
        static List<string> TextsOf(View view)
        {
            var texts = new List<string>();
            foreach (var child in ((IElementController)view).LogicalChildren)
            {
                CollectTexts(child, texts);
            }
            if (view is Label label)
            {
                AddText(texts, label.Text ?? label.FormattedText?.ToString());
            }
            return texts;
        }

        static void CollectTexts(Element element, List<string> texts)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
            {
                return;
            }
            switch (element)
            {
                case Label label:
                    string text = Text.OneLine(label.Text ?? label.FormattedText?.ToString());
                    if (text != "*")
                    {
                        AddText(texts, text);
                    }
                    return;
                case Button button:
                    AddText(texts, button.Text);
                    return;
                case Entry entry:
                    AddText(texts, entry.IsPassword ? new string('*', (entry.Text ?? string.Empty).Length) : entry.Text);
                    return;
                case Editor editor:
                    AddText(texts, editor.Text);
                    return;
                case Switch toggle:
                    AddText(texts, toggle.IsToggled ? "[x]" : "[ ]");
                    return;
                case FENDANIA.CustomEditor customEditor:
                    AddText(texts, customEditor.Text);
                    return;
                case ListView _:
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                CollectTexts(child, texts);
            }
        }

        static void AddText(List<string> texts, string text)
        {
            string t = Text.OneLine(text);
            if (t.Length > 0)
            {
                texts.Add(t);
            }
        }

        Target NewTarget(TargetKind kind, string shown, Element element, bool enabled)
        {
            var target = new Target { Kind = kind, Shown = shown, Element = element, Enabled = enabled };
            targets.Add(target);
            return target;
        }

        static string Flags(bool enabled, bool readOnly)
        {
            if (!enabled)
            {
                return " #disabled";
            }
            return readOnly ? " #readonly" : string.Empty;
        }

        static string Escape(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
        }

        /// <summary>
        /// The name of an image file without folder and extension ("Images/add.png" → "add").
        /// </summary>
        static string ImageName(ImageSource source)
        {
            if (source is FileImageSource file && !string.IsNullOrEmpty(file.File))
            {
                return Path.GetFileNameWithoutExtension(file.File);
            }
            return string.Empty;
        }
    }
}
