/*
 * Builds the form used to add or edit a calendar entry, which is either a timed event or a to-do,
 * along with the date, time and choice pickers it is made of. EditorContent holds the chosen
 * values in local variables that the field callbacks capture and update. On save it checks those
 * values and passes a new Entry to the accept callback. The date and time pickers are anchor
 * buttons that open popups. For events, the start time, end time and duration are kept consistent:
 * a change to any one of them recomputes the others through EndAfter and DurationOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

sealed partial class Daybook : Window {
  /// <summary>
  /// Returns the filled panel without showing it. Saving only calls accept; deleting saves the list
  /// directly and closes the dialog; cancelling sets DialogResult to false.
  /// </summary>
  StackPanel EditorContent(Window dialog, Entry existing, bool isEvent, DateTime? date, Action<Entry> accept, string start = null, string end = null) {
    StackPanel panel = new StackPanel { Margin = new Thickness(23) };
    TextBlock heading = Label((isEvent ? "予定" : "To Do") + (existing == null ? "を追加" : "を編集"), 23, theme.Ink, FontWeights.SemiBold);
    heading.Margin = new Thickness(0, 0, 0, 15);
    panel.Children.Add(heading);
    TextBox title = Field(panel, "タイトル", existing == null ? "" : existing.Title, 120);
    // Events always get a date, falling back to today. To-dos keep a null date, which means no
    // deadline.
    DateTime? chosenDate = isEvent ? date ?? DateTime.Today : date;
    // A value from an existing entry takes priority over the start and end arguments. Null becomes
    // "" because later code treats an empty string as all-day or no end.
    string chosenTime = existing != null ? existing.Time ?? "" : start ?? "";
    string chosenEnd = existing != null ? existing.EndTime ?? "" : end ?? "";
    Priority chosenPriority = existing == null ? Priority.Normal : existing.Priority;
    bool calendarOnly = existing != null && existing.NotInSchedule;
    DatePickerField(panel, chosenDate, !isEvent, value => chosenDate = value);
    if (isEvent) {
      StackPanel endPanel = new StackPanel();
      int? chosenDuration = DurationOf(chosenTime, chosenEnd);
      Action<string> showEnd = null; Action<int?> showDuration = null;
      TimePickerField(panel, "開始時刻", "終日", chosenTime, value => {
        chosenTime = value;
        // An empty start time means all-day, so the end and duration controls are hidden.
        endPanel.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (value.Length == 0) return;
        // When a duration is already known, changing the start moves the end so that the duration
        // stays the same.
        if (chosenDuration.HasValue) { chosenEnd = EndAfter(value, chosenDuration.Value); showEnd(chosenEnd); }
        // The duration is recomputed from the possibly shifted end, so the duration picker shows
        // what the two times now give.
        chosenDuration = DurationOf(value, chosenEnd); showDuration(chosenDuration);
      }, () => DateTime.Today.AddHours(9));
      panel.Children.Add(endPanel);
      // The returned setter lets other fields update this picker's display without firing its
      // change callback.
      showEnd = TimePickerField(endPanel, "終了時刻（省略可）", "なし", chosenEnd, value => {
        // Picking an end time directly recomputes the duration.
        chosenEnd = value; chosenDuration = DurationOf(chosenTime, value); showDuration(chosenDuration);
      }, () => { int startMinutes; DateTime today = DateTime.Today; return today.AddMinutes(TryMinutes(chosenTime, out startMinutes) ? Math.Min(startMinutes + 60, LastMinute) : 600); });
      showDuration = DurationPickerField(endPanel, chosenDuration, value => {
        // Clearing the duration clears the end. The duration is then derived again from the stored
        // end so the two cannot drift apart.
        chosenEnd = value.HasValue ? EndAfter(chosenTime, value.Value) : "";
        showEnd(chosenEnd); chosenDuration = DurationOf(chosenTime, chosenEnd); showDuration(chosenDuration);
      });
      endPanel.Visibility = chosenTime.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
      // Option index 1 means calendar only and maps to NotInSchedule on save.
      ChoiceField(panel, "スケジュール", new[] { "スケジュールにも入れる", "カレンダーだけ" }, calendarOnly ? 1 : 0,
                  value => calendarOnly = value == 1);
    } else {
      PriorityField(panel, chosenPriority, value => chosenPriority = value);
    }
    TextBox notes = Field(panel, "メモ（省略可）", existing == null ? "" : existing.Notes, 2000);
    notes.AcceptsReturn = true; notes.TextWrapping = TextWrapping.Wrap; notes.Height = 62;
    notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; notes.Resources.Add(typeof(ScrollBar), scrollbarStyle);
    // The error line stays collapsed until a save attempt fails. Typing in the title hides it
    // again.
    TextBlock error = Label("", 12, theme.Warning); error.TextWrapping = TextWrapping.Wrap; error.Margin = new Thickness(0, 4, 0, 10); error.Visibility = Visibility.Collapsed;
    panel.Children.Add(error);
    title.TextChanged += (sender, args) => error.Visibility = Visibility.Collapsed;
    DockPanel actions = new DockPanel { LastChildFill = false };
    panel.Children.Add(actions);
    // Delete exists only for saved entries. The confirmation defaults to No. The entry is removed
    // by Id, and the dialog closes only when Save reports success.
    if (existing != null) actions.Children.Add(Button("削除", delegate {
      if (MessageBox.Show(dialog, "「" + existing.Title + "」を削除しますか？", "削除の確認", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
      if (Save(entries.Where(item => item.Id != existing.Id).ToList(), dialog)) dialog.DialogResult = true;
    }, false, false, false));
    Button ok = Button("保存", delegate {
      // A blank or whitespace-only title blocks saving and moves focus back to the title.
      if (string.IsNullOrWhiteSpace(title.Text)) {
        error.Text = "タイトルを入力してください。";
        error.Visibility = Visibility.Visible;
        title.Focus();
        return;
      }
      // An end time is kept only for events that have a start time. All-day events and to-dos drop
      // any end time.
      string adjustedEnd = isEvent && chosenTime.Length > 0 ? chosenEnd : "";
      int adjustedStart, adjustedFinish;
      // The end must be strictly after the start, so 10:00 to 10:00 is rejected. The check is
      // skipped when either time fails to parse.
      if (adjustedEnd.Length > 0 && TryMinutes(chosenTime, out adjustedStart) && TryMinutes(adjustedEnd, out adjustedFinish) && adjustedFinish <= adjustedStart) {
        error.Text = "終了時刻は、開始時刻より後にしてください。";
        error.Visibility = Visibility.Visible;
        return;
      }
      // Editing keeps the entry's Id and Done state. Events always store Normal priority, and only
      // events can be calendar-only.
      accept(new Entry { Id = existing == null ? Guid.NewGuid() : existing.Id, Title = title.Text.Trim(), Date = chosenDate, Time = isEvent ? chosenTime : "",
        EndTime = adjustedEnd.Length > 0 ? adjustedEnd : null, NotInSchedule = isEvent && calendarOnly, Notes = notes.Text.Trim(), IsEvent = isEvent,
        Done = existing != null && existing.Done, Priority = isEvent ? Priority.Normal : chosenPriority });
    }, true, false, false);
    // IsDefault lets Enter trigger save. The save button is docked right first, so cancel sits to
    // its left.
    ok.IsDefault = true; DockPanel.SetDock(ok, Dock.Right); actions.Children.Add(ok);
    Button cancel = Button("キャンセル", delegate { dialog.DialogResult = false; }, false, false, false);
    cancel.IsCancel = true; cancel.Margin = new Thickness(0, 0, 6, 0); DockPanel.SetDock(cancel, Dock.Right); actions.Children.Add(cancel);
    // The title gets focus and its text is selected, so typing replaces it at once.
    dialog.Loaded += delegate { title.Focus(); title.SelectAll(); };
    return panel;
  }
  /// <summary>
  /// Shows a row of mutually exclusive buttons. choose restyles every button, rewrites its
  /// accessible name and then calls change. The final call at construction reports the initial
  /// index once.
  /// </summary>
  void ChoiceField(Panel panel, string caption, string[] options, int selected, Action<int> change) {
    AddFieldLabel(panel, caption);
    UniformGrid grid = new UniformGrid { Columns = options.Length, Margin = new Thickness(0, 0, -6, 9) };
    List<Button> buttons = new List<Button>();
    Action<int> choose = null;
    choose = delegate(int value) {
      for (int i = 0; i < buttons.Count; i++) {
        bool active = i == value; buttons[i].Background = active ? theme.Tint : theme.Card;
        buttons[i].BorderBrush = active ? theme.Accent : theme.Line;
        AutomationProperties.SetName(buttons[i], caption + " " + options[i] + (active ? "（選択中）" : ""));
      }
      change(value);
    };
    // The loop index is copied into option so that each button's closure keeps its own index.
    for (int i = 0; i < options.Length; i++) { int option = i; Button button = Button(options[i], delegate { choose(option); }, false, false, true);
      button.Margin = new Thickness(0, 0, 6, 0); buttons.Add(button); grid.Children.Add(button); }
    panel.Children.Add(grid);
    choose(selected);
  }
  /// <summary>
  /// Works like ChoiceField but is keyed by Priority. The button order follows Priorities, and the
  /// initial choose reports the selected value once.
  /// </summary>
  void PriorityField(Panel panel, Priority selected, Action<Priority> change) {
    AddFieldLabel(panel, "重要度");
    UniformGrid grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -6, 9) };
    Dictionary<Priority, Button> buttons = new Dictionary<Priority, Button>();
    Action<Priority> choose = null;
    choose = delegate(Priority value) {
      foreach (KeyValuePair<Priority, Button> pair in buttons) {
        bool active = pair.Key == value; pair.Value.Background = active ? theme.Tint : theme.Card; pair.Value.BorderBrush = active ? theme.Accent : theme.Line;
        AutomationProperties.SetName(pair.Value, "重要度 " + PriorityName(pair.Key) + (active ? "（選択中）" : ""));
      }
      change(value);
    };
    foreach (Priority value in Priorities) {
      Button button = Button(PriorityName(value), delegate { choose(value); }, false, false, true); button.Margin = new Thickness(0, 0, 6, 0);
      buttons.Add(value, button); grid.Children.Add(button);
    }
    panel.Children.Add(grid); choose(selected);
  }

  /// <summary>
  /// The date parameter doubles as the current value. commit overwrites it, so reopening the popup
  /// starts from the last pick.
  /// </summary>
  void DatePickerField(Panel panel, DateTime? date, bool optional, Action<DateTime?> change) {
    string caption = optional ? "期限" : "日付";
    AddFieldLabel(panel, caption);
    StackPanel options = new StackPanel { Width = 306, Margin = new Thickness(12) }; Button initialFocus = null;
    Popup popup = new Popup();
    Action<DateTime, bool> redraw = null;
    // Opening always shows the day grid for the month of the current value, or of today when there
    // is none.
    Button anchor = Button(null, delegate { redraw(FirstOfMonth(date ?? DateTime.Today), false); popup.IsOpen = true; }, false, false, true);
    anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch; anchor.Margin = new Thickness(0, 0, 0, 9);
    Action showValue = () => SetPickerValue(anchor, caption, "\uE787", date.HasValue ? date.Value.ToString("yyyy年M月d日（ddd）", Ja) : "期限なし");
    showValue();
    Action<DateTime?> commit = delegate(DateTime? value) { date = value; change(value); showValue(); ClosePicker(popup, anchor); };
    // The grid is rebuilt for each navigation. Focus moves to the new grid only if the popup is
    // already open; otherwise the Opened handler does it.
    redraw = delegate(DateTime visible, bool choosingMonth) { initialFocus = DrawDateOptions(options, visible, date, choosingMonth, optional, redraw, commit); if (popup.IsOpen) initialFocus.Focus(); };
    panel.Children.Add(anchor); ConfigurePicker(panel, popup, anchor, options);
    popup.Opened += delegate { initialFocus.Focus(); };
  }

  /// <summary>
  /// Clears the container and redraws the header, the grid and the quick buttons. It returns the
  /// button that should receive focus.
  /// </summary>
  Button DrawDateOptions(Panel options, DateTime visible, DateTime? selected, bool choosingMonth, bool optional, Action<DateTime, bool> browse, Action<DateTime?> select) {
    options.Children.Clear(); DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
    // In month mode the arrows step 12 months, so they move by a year.
    StackPanel arrows = new StackPanel { Orientation = Orientation.Horizontal }; int step = choosingMonth ? 12 : 1;
    string unit = choosingMonth ? "年" : "月";
    Button previous = CalendarButton("‹", "前の" + unit, delegate { browse(visible.AddMonths(-step), choosingMonth); });
    // The arrows are disabled at the edges of the DateTime range, so AddMonths never goes beyond
    // it.
    previous.IsEnabled = choosingMonth ? visible.Year > 1 : visible > DateTime.MinValue; Button next = CalendarButton("›", "次の" + unit, delegate { browse(visible.AddMonths(step), choosingMonth); });
    next.IsEnabled = choosingMonth ? visible.Year < 9999 : visible < new DateTime(9999, 12, 1); arrows.Children.Add(previous); arrows.Children.Add(next);
    DockPanel.SetDock(arrows, Dock.Right); header.Children.Add(arrows);
    // The header button switches between the day grid and the month grid for the same visible
    // date.
    Button title = Button(visible.ToString(choosingMonth ? "yyyy年" : "yyyy年 M月", Ja) + "  ▾", delegate { browse(visible, !choosingMonth); }, false, false, false);
    title.ToolTip = choosingMonth ? "日付の選択に戻る" : "月を選択"; title.HorizontalContentAlignment = HorizontalAlignment.Left; header.Children.Add(title);
    options.Children.Add(header);
    // The grid takes a single tab stop, and the arrow keys move within it.
    UniformGrid grid = new UniformGrid { Columns = choosingMonth ? 3 : 7 }; KeyboardNavigation.SetTabNavigation(grid, KeyboardNavigationMode.Once);
    KeyboardNavigation.SetDirectionalNavigation(grid, KeyboardNavigationMode.Contained); Button focused = null;
    if (choosingMonth) {
      for (int m = 1; m <= 12; m++) {
        DateTime month = new DateTime(visible.Year, m, 1);
        // Choosing a month goes back to the day grid for that month instead of committing a date.
        Button monthButton = Button(month.ToString("M月", Ja), delegate { browse(month, false); }, false, month == visible, false);
        monthButton.Margin = new Thickness(1); grid.Children.Add(monthButton); if (month == visible) focused = monthButton;
      }
    } else {
      options.Children.Add(WeekdayHeaders()); DateTime today = DateTime.Today;
      foreach (DateTime? cell in CalendarDays(visible)) {
        // Null cells become empty Borders so the days stay in their weekday columns.
        if (cell == null) { grid.Children.Add(new Border()); continue; }
        DateTime day = cell.Value; bool sameMonth = day.Month == visible.Month;
        Button dateButton = Button(Label(day.Day.ToString(Ja), 13, WeekendInk(day.DayOfWeek, day == today ? theme.Accent : sameMonth ? theme.Ink : theme.Muted),
          day == today ? FontWeights.Bold : FontWeights.Normal), delegate { select(day); }, false, selected != null && selected.Value == day, false);
        dateButton.Margin = new Thickness(1); dateButton.Padding = new Thickness(1, 4, 1, 4); AutomationProperties.SetName(dateButton, day.ToString("yyyy年M月d日（ddd）", Ja)); grid.Children.Add(dateButton);
        // The first day of the visible month is focused unless the selected date, or today when
        // nothing is selected, appears in the grid. That date then takes over the focus.
        if ((selected ?? today) == day || focused == null && sameMonth) focused = dateButton;
      }
    }
    options.Children.Add(grid);
    StackPanel quick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    quick.Children.Add(Button("今日", delegate { select(DateTime.Today); }, false, false, true));
    // Tomorrow is disabled on the last representable date so AddDays cannot overflow.
    Button tomorrow = Button("明日", delegate { select(DateTime.Today.AddDays(1)); }, false, false, true); tomorrow.IsEnabled = DateTime.Today < DateTime.MaxValue.Date; tomorrow.Margin = new Thickness(5, 0, 0, 0); quick.Children.Add(tomorrow);
    // The no-deadline button appears only for optional dates, which are to-do deadlines.
    if (optional) { Button none = Button("期限なし", delegate { select(null); }, false, false, false); none.Margin = new Thickness(5, 0, 0, 0); quick.Children.Add(none); }
    // Falls back to the header button when no grid button was marked for focus.
    options.Children.Add(quick); return focused ?? title;
  }

  /// <summary>
  /// The time parameter holds the current value, and "" means the empty choice. The returned setter
  /// updates the display without calling change.
  /// </summary>
  Action<string> TimePickerField(Panel panel, string caption, string emptyCaption, string time, Action<string> change, Func<DateTime> suggested) {
    AddFieldLabel(panel, caption);
    DockPanel field = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
    StackPanel columns = new StackPanel { Width = 246, Margin = new Thickness(12) }; Popup popup = new Popup();
    UniformGrid wheels = new UniformGrid { Columns = 2 }; Style wheelStyle = TimeOptionStyle();
    ListBox hourList = TimeOptions(wheels, "時", 24, wheelStyle), minuteList = TimeOptions(wheels, "分", 60, wheelStyle);
    columns.Children.Add(wheels); DateTime lastTime;
    // An unparsable or empty time seeds the wheels with the suggested time.
    if (!DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastTime)) lastTime = suggested();
    // With no time set, the suggestion is requested again on every opening so that it follows the
    // current start. The list indexes equal the hour and minute values.
    Button anchor = Button(null, delegate { if (time.Length == 0) lastTime = suggested(); hourList.SelectedIndex = lastTime.Hour; minuteList.SelectedIndex = lastTime.Minute; popup.IsOpen = true; }, false, false, true);
    anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    // Declared first because showValue styles this button, which is assigned before showValue's
    // first call.
    Button allDay = null; Action showValue = delegate { bool empty = time.Length == 0;
      SetPickerValue(anchor, caption, "\uE823", empty ? "時刻を選択" : time); allDay.Background = empty ? theme.Tint : theme.Card; allDay.BorderBrush = empty ? theme.Accent : theme.Line;
      AutomationProperties.SetName(allDay, caption + " " + emptyCaption + (empty ? "（選択中）" : "")); };
    allDay = Button(emptyCaption, delegate { time = ""; change(time); showValue(); }, false, false, true);
    allDay.Margin = new Thickness(7, 0, 0, 0); allDay.MinWidth = 64; DockPanel.SetDock(allDay, Dock.Right);
    field.Children.Add(allDay); field.Children.Add(anchor); panel.Children.Add(field); showValue();
    UniformGrid shortcuts = new UniformGrid { Columns = 4, Margin = new Thickness(0, 7, 0, 0) };
    // The shortcuts only move the minute selection. Nothing is committed until 決定 is pressed.
    foreach (int minute in new[] { 0, 15, 30, 45 }) { int value = minute; Button button = Button(value.ToString("00", CultureInfo.InvariantCulture) + "分", delegate { minuteList.SelectedIndex = value; minuteList.ScrollIntoView(minuteList.SelectedItem); }, false, false, false);
      button.Padding = new Thickness(2, 5, 2, 5); button.Margin = new Thickness(2, 0, 2, 0); shortcuts.Children.Add(button); }
    columns.Children.Add(shortcuts);
    DockPanel actions = new DockPanel { LastChildFill = false, Margin = new Thickness(3, 8, 3, 0) };
    // Nothing happens until both wheels have a selection. For example, hour index 14 and minute
    // index 5 give "14:05".
    Action choose = delegate { if (hourList.SelectedIndex < 0 || minuteList.SelectedIndex < 0) return;
      lastTime = DateTime.Today.AddHours(hourList.SelectedIndex).AddMinutes(minuteList.SelectedIndex);
      time = lastTime.ToString("HH:mm", CultureInfo.InvariantCulture); change(time); showValue(); ClosePicker(popup, anchor); };
    Button ok = Button("決定", choose, true, false, false); DockPanel.SetDock(ok, Dock.Right); actions.Children.Add(ok);
    Button cancel = Button("キャンセル", delegate { ClosePicker(popup, anchor); }, false, false, false); cancel.Margin = new Thickness(0, 0, 5, 0); DockPanel.SetDock(cancel, Dock.Right); actions.Children.Add(cancel);
    columns.Children.Add(actions); ConfigurePicker(panel, popup, anchor, columns);
    // Layout is updated around ScrollIntoView so the selected hour's container exists. If it is
    // still missing, the list itself takes focus.
    popup.Opened += delegate { columns.UpdateLayout(); hourList.ScrollIntoView(hourList.SelectedItem); minuteList.ScrollIntoView(minuteList.SelectedItem);
      columns.UpdateLayout(); ListBoxItem selectedHour = hourList.ItemContainerGenerator.ContainerFromIndex(hourList.SelectedIndex) as ListBoxItem;
      if (selectedHour == null) hourList.Focus(); else selectedHour.Focus(); };
    // Enter pressed on either list commits the time and is marked handled so it is not processed
    // further.
    columns.PreviewKeyDown += delegate(object sender, KeyEventArgs args) { if (args.Key == Key.Return && (args.OriginalSource is ListBox || args.OriginalSource is ListBoxItem)) { args.Handled = true; choose(); } };
    // Null becomes "". lastTime changes only when the value parses, so an empty value keeps the
    // last wheel position.
    return delegate(string value) { time = value ?? ""; DateTime parsed; if (DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) lastTime = parsed; showValue(); };
  }
  /// <summary>
  /// 45 gives "45分", 90 gives "1時間30分", and 120 gives "2時間", with the minute part dropped when it
  /// is zero.
  /// </summary>
  internal static string DurationText(int minutes) { return minutes < 60 ? minutes + "分" : minutes / 60 + "時間" + (minutes % 60 > 0 ? (minutes % 60) + "分" : ""); }
}
