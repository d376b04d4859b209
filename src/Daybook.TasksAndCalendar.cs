/*
 * Builds the To Do list and month calendar views of the Daybook window, along with the shared
 * entry rows, completion toggle, save path and edit dialog. DrawTasks and DrawCalendar read
 * entries and the view-state fields filter, priorityFilter, month and selectedDay, then add
 * controls to content. Button handlers change that state and call Draw, Navigate or ShowDay to
 * rebuild the view. Toggle and the Edit dialog both build a new list and hand it to Save, which
 * writes to store before replacing entries, redrawing and raising EntriesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

internal sealed partial class Daybook : Window {
    void DrawTasks() {
        Header("To Do", "やることや期限を管理", "タスクを追加", () => Edit(null, false, null, null, null));
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        string[] names = { "すべて", "未完了", "完了", "期限切れ" };
        // Each filter's position in names is its filter code: 0 shows all, 1 open, 2 done, 3
        // overdue. The copy in value is needed because the for variable i is shared across
        // iterations, so every lambda capturing it would see 4.
        for (int i = 0; i < names.Length; i++) { int value = i; var b = Button(names[i], () => { filter = value; Draw(); }, false, filter == value); b.Margin = new Thickness(0, 0, 6, 0); filters.Children.Add(b); }
        content.Children.Add(filters);
        var priorities = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        var priorityLabel = Label("重要度", 12, theme.Muted, FontWeights.SemiBold); priorityLabel.Margin = new Thickness(0, 0, 8, 0); priorities.Children.Add(priorityLabel);
        // A null priority means no priority filter. It is listed first so it renders as the "all"
        // button.
        foreach (Priority? priority in new Priority?[] { null, Priority.High, Priority.Normal, Priority.Low }) {
            var b = Button(priority == null ? "すべて" : PriorityName(priority.Value), () => { priorityFilter = priority; Draw(); }, false, priority == priorityFilter);
            b.Margin = new Thickness(0, 0, 6, 0); AutomationProperties.SetName(b, "重要度 " + b.Content); priorities.Children.Add(b);
        }
        content.Children.Add(priorities);
        // Open tasks sort before done ones (false < true), then by descending Priority value, then
        // by date with undated tasks last via MaxValue, then by title. For the overdue filter, an
        // undated task compares false against Today, so it never counts as overdue.
        var visible = entries.Where(e => !e.IsEvent && (!priorityFilter.HasValue || e.Priority == priorityFilter.Value) && (filter == 0 || (filter == 1 && !e.Done) || (filter == 2 && e.Done) || (filter == 3 && !e.Done && e.Date < DateTime.Today))).OrderBy(e => e.Done).ThenByDescending(e => e.Priority).ThenBy(e => e.Date ?? DateTime.MaxValue).ThenBy(e => e.Title);
        // Passing a null title makes AddSection skip the header and draw only the card.
        AddSection(content, null, visible, "表示する To Do はありません。");
    }

    /// <summary>
    /// status uses the same filter codes as the DrawTasks buttons. The priority filter is cleared
    /// so that the opened list is not narrowed by an earlier choice.
    /// </summary>
    void OpenTasks(int status) {
        filter = status; priorityFilter = null; Navigate(1);
    }

    static string PriorityName(Priority value) => value == Priority.High ? "高" : value == Priority.Low ? "低" : "通常";

    void ShowDay(DateTime day) {
        month = FirstOfMonth(day); selectedDay = day; Navigate(2);
    }

    /// <summary>
    /// Keeps the selected day number but clamps it to the target month's length. For example, with
    /// month on 1 Jan 2023, selectedDay 31 Jan and offset +1, next is 1 Feb, DaysInMonth is 28, so
    /// day becomes 28 and the result is 28 Feb.
    /// </summary>
    void MoveMonth(int offset) {
        var next = month.AddMonths(offset);
        int day = Math.Min(selectedDay.Day, DateTime.DaysInMonth(next.Year, next.Month));
        ShowDay(next.AddDays(day - 1));
    }

    void DrawCalendar() {
        Header("カレンダー", "予定と To Do の期限を確認", "予定を追加", () => Edit(null, true, selectedDay, null, null));
        var card = new StackPanel { Margin = new Thickness(13) };
        content.Children.Add(Card(card, new Thickness(0, 0, 0, 19)));
        var nav = new DockPanel { Margin = new Thickness(2, 0, 2, 10) };
        var nextButtons = new StackPanel { Orientation = Orientation.Horizontal };
        nextButtons.Children.Add(CalendarButton("今日", "今日へ移動", () => ShowDay(DateTime.Today)));
        // Both arrows are disabled at the ends of the DateTime range, because AddMonths past year
        // 1 or year 9999 would throw.
        var prev = CalendarButton("‹", "前の月", () => MoveMonth(-1)); prev.IsEnabled = month > new DateTime(1, 1, 1); nextButtons.Children.Add(prev);
        var next = CalendarButton("›", "次の月", () => MoveMonth(1)); next.IsEnabled = month < new DateTime(9999, 12, 1); nextButtons.Children.Add(next);
        DockPanel.SetDock(nextButtons, Dock.Right); nav.Children.Add(nextButtons);
        nav.Children.Add(Label(month.ToString("yyyy年 M月", Ja), 22, theme.Ink, FontWeights.SemiBold));
        card.Children.Add(nav);
        card.Children.Add(WeekdayHeaders());
        var grid = new UniformGrid { Columns = 7 };
        // Groups dated entries by their date part for the grid. Events always appear, but tasks
        // only while they are not done.
        var items = entries.Where(e => e.Date.HasValue && (e.IsEvent || !e.Done)).GroupBy(e => e.Date.Value.Date).ToDictionary(group => group.Key, group => group.ToList());
        foreach (DateTime? day in CalendarDays(month)) {
            // Null days are padding. The empty Border fills the cell so the seven-column grid
            // stays aligned to weekdays.
            if (day == null) { grid.Children.Add(new Border()); continue; }
            // TryGetValue leaves dayItems null for a day with nothing, and DayCell reads null as
            // no items.
            items.TryGetValue(day.Value, out var dayItems);
            grid.Children.Add(DayCell(day.Value, dayItems));
        }
        card.Children.Add(grid);
        // Unlike the grid, this list for the selected day includes done tasks. Events come first,
        // then open tasks by descending priority, then by time.
        var rows = entries.Where(e => IsDay(e, selectedDay)).OrderBy(e => !e.IsEvent).ThenBy(e => e.Done).ThenByDescending(e => e.Priority).ThenBy(e => e.Time);
        var add = Button("＋  To Do", () => Edit(null, false, selectedDay, null, null));
        // The lambda captures the copy in shown, so the button opens the day that was drawn even
        // if selectedDay changes before it is clicked.
        DateTime shown = selectedDay;
        var second = Button("スケジュールで見る", () => ShowSchedule(shown));
        AddSection(content, selectedDay.ToString("M月d日（ddd）", Ja), rows, "この日の予定・To Do はありません。", add, second);
    }

    UniformGrid WeekdayHeaders() {
        var grid = new UniformGrid { Columns = 7, Margin = new Thickness(0, 2, 0, 4) };
        string[] names = { "日", "月", "火", "水", "木", "金", "土" };
        for (int i = 0; i < names.Length; i++) {
            // Casting i to DayOfWeek gives Sunday for 0, so the headers start on Sunday, the same
            // start CalendarDays uses.
            var label = Label(names[i], 12, WeekendInk((DayOfWeek)i, theme.Muted), FontWeights.SemiBold);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            grid.Children.Add(label);
        }
        return grid;
    }

    Brush WeekendInk(DayOfWeek day, Brush weekday) => day == DayOfWeek.Saturday ? theme.Saturday : day == DayOfWeek.Sunday ? theme.Sunday : weekday;

    /// <summary>
    /// Yields one week-aligned month. First come leading nulls, one per weekday before the 1st
    /// (Sunday is 0). Then come the month's days, then trailing nulls until the total is a multiple
    /// of 7. For example, a 31-day month starting on Wednesday gives 3 + 31 = 34 cells, plus 1
    /// trailing null, for 35 cells or five rows.
    /// </summary>
    static IEnumerable<DateTime?> CalendarDays(DateTime first) {
        int lead = (int)first.DayOfWeek;
        int days = DateTime.DaysInMonth(first.Year, first.Month);
        for (int i = 0; i < lead; i++) yield return null;
        for (int day = 1; day <= days; day++) yield return new DateTime(first.Year, first.Month, day);
        for (int i = lead + days; i % 7 != 0; i++) yield return null;
    }

    Button CalendarButton(string caption, string accessibleName, Action action) {
        var button = Button(caption, action);
        button.Margin = new Thickness(4, 0, 0, 0);
        AutomationProperties.SetName(button, accessibleName);
        return button;
    }

    Button DayCell(DateTime date, List<Entry> items) {
        var panel = new StackPanel();
        bool today = date == DateTime.Today;
        bool inMonth = date.Month == month.Month;
        Brush dayInk = today ? theme.Accent : inMonth ? theme.Ink : theme.Muted;
        panel.Children.Add(Label(date.Day.ToString(Ja), 13, WeekendInk(date.DayOfWeek, dayInk), today ? FontWeights.Bold : FontWeights.Normal));
        if (items != null) {
            // The preview shows one item: events before tasks, then the smallest Time string, with
            // a null Time sorting as empty.
            var shown = items.OrderBy(e => !e.IsEvent).ThenBy(e => e.Time ?? "").First();
            var preview = Label((shown.IsEvent && !string.IsNullOrEmpty(shown.Time) ? shown.Time + " " : "") + shown.Title, 11, theme.Accent);
            preview.TextTrimming = TextTrimming.CharacterEllipsis; preview.Margin = new Thickness(0, 3, 0, 0);
            panel.Children.Add(preview);
            // The remaining count follows, so three items show one preview and "＋2".
            if (items.Count > 1) panel.Children.Add(Label("＋" + (items.Count - 1), 10, theme.Muted));
        }
        var button = Button(panel, () => ShowDay(date), false, date == selectedDay);
        // The tooltip lists every item in the same order as the preview, with a time range for
        // events and "To Do" for tasks.
        if (items != null) button.ToolTip = string.Join("\n", items.OrderBy(e => !e.IsEvent).ThenBy(e => e.Time ?? "").Select(e => (e.IsEvent ? TimeRange(e) : "To Do") + "　" + e.Title));
        // The selected cell keeps the Button's selected styling, so the border and weekend tints
        // apply only to the other days.
        if (date != selectedDay) {
            button.BorderBrush = today ? theme.Accent : theme.Line;
            if (inMonth && date.DayOfWeek == DayOfWeek.Saturday) button.Background = theme.SaturdayTint;
            if (inMonth && date.DayOfWeek == DayOfWeek.Sunday) button.Background = theme.SundayTint;
        }
        button.Height = 58; button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.VerticalContentAlignment = VerticalAlignment.Top; button.Padding = new Thickness(7, 4, 6, 2); button.Margin = new Thickness(1);
        // The accessible name carries the item count, because the visible cell shows only one
        // preview.
        AutomationProperties.SetName(button, date.ToString("M月d日", Ja) + (items == null ? "" : "、" + items.Count + "件"));
        return button;
    }

    static bool IsDay(Entry entry, DateTime date) => entry.Date.HasValue && entry.Date.Value.Date == date.Date;

    void AddSection(Panel panel, string title, IEnumerable<Entry> items, string empty, Button action = null, Button second = null) {
        if (title != null) {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Docking order sets the layout. action is docked right first, second goes to its
            // left, and the title, added last, fills the remaining width.
            if (action != null) { DockPanel.SetDock(action, Dock.Right); header.Children.Add(action); }
            if (second != null) { second.Margin = new Thickness(0, 0, 6, 0); DockPanel.SetDock(second, Dock.Right); header.Children.Add(second); }
            header.Children.Add(Label(title, 18, theme.Ink, FontWeights.SemiBold));
            panel.Children.Add(header);
        }
        var rows = new StackPanel();
        // This is where the caller's query is enumerated, so it reads entries as they stand now.
        foreach (var item in items) {
            // A separator goes in before every row except the first, so lines appear only between
            // rows.
            if (rows.Children.Count > 0) rows.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(13, 0, 13, 0) });
            rows.Children.Add(EntryRow(item));
        }
        // When the query yielded nothing, the card shows the empty message instead of staying
        // blank.
        if (rows.Children.Count == 0) { var msg = Label(empty, 13, theme.Muted); msg.Margin = new Thickness(15, 15, 15, 15); rows.Children.Add(msg); }
        panel.Children.Add(Card(rows, new Thickness(0, 0, 0, 20)));
    }

    UIElement EntryRow(Entry entry) {
        var row = new DockPanel { Margin = new Thickness(12, 6, 8, 6), MinHeight = 46 };
        var marker = entry.IsEvent ? Glyph("\uE787", theme.Accent, 17) : null;
        // Events get a fixed marker glyph. Tasks get a check button that flips Done through
        // Toggle.
        if (marker != null) { marker.Width = 32; row.Children.Add(marker); } else {
            var check = Button(Glyph(entry.Done ? "\uE73A" : "\uE739", entry.Done ? theme.Accent : theme.Muted, 17), () => Toggle(entry));
            check.Width = 32; check.Padding = new Thickness(0); check.ToolTip = entry.Done ? "未完了に戻す" : "完了にする"; AutomationProperties.SetName(check, check.ToolTip + " " + entry.Title); row.Children.Add(check);
        }
        // The edit button and the badge are docked right in that order, so the badge sits left of
        // edit and the text panel, added last, fills the middle.
        var edit = Button(Glyph("\uE70F", theme.Muted, 15), () => Edit(entry, entry.IsEvent, entry.Date, null, null)); edit.ToolTip = "編集"; AutomationProperties.SetName(edit, "編集 " + entry.Title); DockPanel.SetDock(edit, Dock.Right); row.Children.Add(edit);
        if (!entry.IsEvent) { var badge = PriorityBadge(entry.Priority); DockPanel.SetDock(badge, Dock.Right); row.Children.Add(badge); }
        var text = new StackPanel { Margin = new Thickness(9, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        var title = Label(entry.Title, 14, entry.Done ? theme.Muted : theme.Ink, FontWeights.SemiBold);
        title.TextWrapping = TextWrapping.Wrap; if (entry.Done) title.TextDecorations = TextDecorations.Strikethrough; text.Children.Add(title);
        string meta = entry.Date.HasValue ? entry.Date.Value.ToString("M月d日（ddd）", Ja) : "期限なし";
        if (entry.IsEvent) meta += "  " + TimeRange(entry);
        if (entry.IsEvent && entry.NotInSchedule) meta += "  ・カレンダーだけ";
        // A null Date compares false against Today, so undated tasks are never marked overdue.
        bool overdue = !entry.IsEvent && !entry.Done && entry.Date < DateTime.Today;
        if (overdue) meta += "  ・期限切れ";
        text.Children.Add(Label(meta, 12, overdue ? theme.Warning : theme.Muted));
        if (!string.IsNullOrWhiteSpace(entry.Notes)) {
            var notes = Label(entry.Notes, 12, theme.Muted);
            // MaxHeight limits long notes to about three lines of their 12-point text.
            notes.TextWrapping = TextWrapping.Wrap; notes.MaxHeight = 48;
            text.Children.Add(notes);
        }
        row.Children.Add(text);
        return row;
    }

    Border PriorityBadge(Priority value) {
        // High priority uses its own ink, Normal uses the standard ink, and any other value is
        // muted.
        Brush ink = value == Priority.High ? theme.HighPriority : value == Priority.Normal ? theme.Ink : theme.Muted;
        var label = Label(PriorityName(value), 11, ink, FontWeights.SemiBold);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(label, "重要度 " + label.Text);
        return new Border { Child = label, Background = value == Priority.High ? theme.Hover : theme.Card, BorderBrush = theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(5, 0, 3, 0), MinWidth = 39, VerticalAlignment = VerticalAlignment.Center };
    }

    void Toggle(Entry entry) {
        // Builds a copy with Done flipped rather than changing the shown entry, so entries stay
        // unchanged if Save fails.
        var updated = new Entry { Id = entry.Id, Title = entry.Title, Notes = entry.Notes, Date = entry.Date, Time = entry.Time, EndTime = entry.EndTime, NotInSchedule = entry.NotInSchedule, IsEvent = entry.IsEvent, Done = !entry.Done, Priority = entry.Priority };
        // The copy replaces the item with a matching Id, and every other item is carried over as
        // it is.
        Save(entries.Select(item => item.Id == entry.Id ? updated : item).ToList(), this);
    }

    bool Save(List<Entry> updated, Window owner) {
        // When loading failed, entries does not reflect what is stored, so saving is refused to
        // keep it from overwriting that data.
        if (loadError != null) { MessageBox.Show(owner, "保存データを読み込めなかったため、変更を保存できません。", "Dayledge", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        // On a store error the message names the exception, false is returned, and entries, the
        // view and listeners are left untouched.
        try { store.Save(updated); } catch (Exception ex) { MessageBox.Show(owner, "変更を保存できませんでした。\n" + ex.Message, "Dayledge", MessageBoxButton.OK, MessageBoxImage.Error); return false; }
        // State is replaced only after a successful write, then the view is redrawn and
        // EntriesChanged is raised.
        entries = updated; Draw(); EntriesChanged(); return true;
    }

    void Edit(Entry existing, bool isEvent, DateTime? date, string start = null, string end = null) {
        var dialog = new Window { Owner = this, Title = isEvent ? "予定" : "To Do", Width = 444, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = theme.Canvas, Foreground = theme.Ink, FontFamily = FontFamily };
        // The caption theme is applied on SourceInitialized, once the dialog's window handle
        // exists.
        dialog.SourceInitialized += delegate { theme.ApplyCaption(dialog); };
        dialog.Content = EditorContent(dialog, existing, isEvent, date, entry => {
            var updated = new List<Entry>(entries);
            // A negative index means a new entry, which is appended. Otherwise the entry with the
            // same Id is replaced in place.
            int index = updated.FindIndex(item => item.Id == entry.Id);
            if (index < 0) updated.Add(entry); else updated[index] = entry;
            // Setting DialogResult closes the dialog only on success. If the save fails, the
            // dialog stays open with the user's input.
            if (Save(updated, dialog)) dialog.DialogResult = true;
        }, start, end);
        // ShowDialog blocks until the dialog closes, modal to this window.
        dialog.ShowDialog();
    }
}
