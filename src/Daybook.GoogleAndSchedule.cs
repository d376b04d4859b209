/*
 * Builds two pages of the main window: a Google sync page and a one-day schedule with an hourly
 * timeline. The Google page reads the shared sync state (googleClient, syncSlot, login, syncing,
 * syncError) to pick one of four status texts and the buttons that go with it, and redraws through
 * Draw when sign-in ends. The schedule page filters entries for scheduleDay, lays timed events out
 * in side-by-side lanes with PlaceBlocks, and sizes and scrolls its timeline once the card is
 * loaded. ShowSchedule sets scheduleDay and scheduleJump before navigating, and DrawSchedule reads
 * and clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

internal sealed partial class Daybook : Window {
  private void DrawGoogle() {
    content.Children.Add(Label("Google 連携", 32, theme.Ink, FontWeights.SemiBold));
    TextBlock subtitle = Label("予定と To Do を、同じ Google アカウントの PC で共有", 14, theme.Muted);
    subtitle.Margin = new Thickness(0, 5, 0, 23);
    content.Children.Add(subtitle);
    StackPanel panel = new StackPanel { Margin = new Thickness(20) };
    content.Children.Add(Card(panel, new Thickness(0, 0, 0, 19)));
    string title, body;
    // The checks run in order: no client configuration, then a sign-in in progress (syncSlot is
    // set), then signed out, then signed in, so a missing configuration hides every other state.
    if (googleClient == null) { title = "準備が必要です"; body = "この Dayledge には、Google 連携用の設定（google-client.json）が組み込まれていません。"; }
    else if (syncSlot != null) { title = "ブラウザーでログインしてください"; body = "開いた Google の画面でアカウントを選び、許可してください。"; }
    else if (login == null) { title = "連携していません"; body = "連携すると、別の PC でも同じ予定と To Do を使えます。"; }
    else {
      // DateTime.MinValue serves as the marker for never synchronised; while a sync runs, its
      // progress text replaces the last-sync time.
      string status = lastSync == DateTime.MinValue ? "まだ同期していません" : "最終同期：" + lastSync.ToString("M月d日 HH:mm", Ja);
      title = login.Email ?? "連携中";
      body = (syncing != null ? "同期しています…" : status);
    }
    panel.Children.Add(Label(title, 18, theme.Ink, FontWeights.SemiBold));
    AddGoogleText(panel, body, theme.Muted);
    if (syncError != null) AddGoogleText(panel, syncError, theme.Warning);

    StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
    if (syncSlot != null) {
      // The null check runs again at click time because the sign-in's finally block may already
      // have cleared syncSlot since this button was drawn.
      actions.Children.Add(Button("キャンセル", () => { if (syncSlot != null) syncSlot.Cancel(); }, false, false, true));
    } else if (login == null) {
      Button sign = Button("Google アカウントと連携", async () => {
        // Setting syncSlot before Draw makes the redraw show the cancel button; the local copy
        // keeps the token even after syncSlot is cleared.
        CancellationTokenSource ct = syncSlot = new CancellationTokenSource();
        Draw();
        try {
          login = await GoogleDrive.SignInAsync(googleClient, ct.Token);
          // Keep the private settings available even if the network is unavailable for the synchronization.
          SaveGoogle();
          // Runs only after a successful sign-in; a failure in either call lands in syncError and
          // is shown on the next draw.
          await RunSync(false);
        } catch (OperationCanceledException) {
          // Cancelled by the user; nothing to report.
        } catch (Exception ex) {
          syncError = ex.Message;
        } finally {
          // Clearing the slot before the final Draw returns the page to the signed-in or
          // signed-out state, whether sign-in succeeded, failed or was cancelled.
          syncSlot = null;
          Draw();
        }
      }, true, false, false);
      // Sign-in stays disabled without a client configuration, after a load error, or while a sync
      // is running.
      sign.IsEnabled = googleClient != null && loadError == null && syncing == null;
      actions.Children.Add(sign);
    } else {
      Button sync = Button("今すぐ同期", SyncLater, true, false, false);
      // GoogleReady and a running sync both gate the manual sync; SyncLater is passed as the click
      // action itself.
      sync.IsEnabled = GoogleReady && syncing == null;
      actions.Children.Add(sync);
      // Disconnect runs only when the confirmation dialog returns true.
      Button leave = Button("連携を解除", () => { if (confirmGoogle("この PC の連携を解除しますか？\n\n予定・To Do は、この PC にも Google にも残ります。")) Disconnect(null); }, false, false, true);
      leave.Margin = new Thickness(8, 0, 0, 0);
      actions.Children.Add(leave);
    }
    panel.Children.Add(actions);

    StackPanel notes = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
    content.Children.Add(Card(notes, new Thickness(0)));
    AddGoogleText(notes, "・保存先は、Google ドライブの Dayledge 専用領域です。", theme.Ink);
    AddGoogleText(notes, "・Google カレンダー、Gmail、ドライブのほかのファイルは読み取りません。", theme.Ink);
    AddGoogleText(notes, "・変更の数秒後、起動時、2分ごとに自動で同期します。オフラインの間の変更は、接続後に同期します。", theme.Ink);
    AddGoogleText(notes, "・同じ項目を複数の PC で変更したときは、新しい変更が残ります。", theme.Ink);
    WrapPanel policies = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
    AddGoogleLink(policies, "プライバシーポリシー", PrivacyUrl);
    AddGoogleLink(policies, "利用規約", TermsUrl);
    notes.Children.Add(policies);
  }

  // A quiet, accessible link.
  private void AddGoogleLink(Panel panel, string caption, string url) {
    StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
    row.Children.Add(Label(caption, 13, theme.Accent));
    // The glyph is drawn in the same accent colour as the caption so the two read as one link.
    TextBlock arrow = Glyph("\uE8A7", theme.Accent, 12);
    arrow.Margin = new Thickness(7, 0, 0, 0);
    row.Children.Add(arrow);
    Button button = Button(row, () => {
      try { GoogleDrive.OpenBrowser(url); }
      catch (Exception ex) { syncError = "ページを開けませんでした。" + url + " をブラウザーで開いてください。" + ex.Message; RefreshGooglePage(); }
    }, false, false, true);
    button.Margin = new Thickness(0, 0, 8, 6);
    button.ToolTip = url;
    // The automation name joins the caption and an action phrase, so screen readers announce more
    // than the bare caption.
    AutomationProperties.SetName(button, caption + "をブラウザーで開く");
    panel.Children.Add(button);
  }

  /// <summary>
  /// Adds a wrapping 13 pt paragraph with an 8 px top gap; the status body, sync errors and the
  /// notes card all use it.
  /// </summary>
  private static void AddGoogleText(Panel panel, string text, Brush color) {
    TextBlock block = Label(text, 13, color);
    block.TextWrapping = TextWrapping.Wrap;
    block.Margin = new Thickness(0, 8, 0, 0);
    panel.Children.Add(block);
  }

  // --- Schedule -------------------------------------------------------------

  internal static bool TryMinutes(string text, out int minutes) {
    minutes = 0;
    DateTime value;
    // The exact format with the invariant culture accepts only two-digit hours and minutes, for
    // example "09:30"; "9:30" and null fail, leaving minutes at 0.
    bool ok = DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    // "09:30" gives 9 × 60 + 30 = 570.
    if (ok) minutes = value.Hour * 60 + value.Minute;
    return ok;
  }

  internal static string TimeRange(Entry entry) {
    // An entry with no start time counts as all-day, whatever its end time.
    if (string.IsNullOrEmpty(entry.Time)) return "終日";
    return string.IsNullOrEmpty(entry.EndTime) ? entry.Time : entry.Time + "–" + entry.EndTime;
  }

  internal static int? DurationOf(string start, string end) {
    int from, to;
    // A range that ends at or before its start is not a duration: "09:00" to "10:30" gives 90, and
    // "10:00" to "09:00" gives null.
    return TryMinutes(start, out from) && TryMinutes(end, out to) && to > from ? (int?)(to - from) : null;
  }

  internal static string EndAfter(string start, int minutes) {
    int from;
    // The end is clamped to LastMinute so it stays within the day; an unreadable start gives an
    // empty string.
    return TryMinutes(start, out from) ? Clock(Math.Min(from + minutes, LastMinute)) : "";
  }

  private static string Clock(int minutes) {
    // 125 minutes gives "02:05"; the hour part is not wrapped, so 1440 would print as "24:00".
    int hours = minutes / 60;
    return hours.ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
  }

  // Move the day shown on the schedule. Landing elsewhere switches to the schedule.
  private void ShowSchedule(DateTime day) {
    scheduleDay = day.Date;
    // The flag makes the next DrawSchedule scroll to a sensible hour instead of restoring the
    // previous scroll offset.
    scheduleJump = true;
    Navigate(SchedulePage);
  }

  /// <summary>
  /// Exposes the lane layout as tuples of entry, start minute, end minute, lane index and lane
  /// count, so code outside this class does not need Block.
  /// </summary>
  internal static List<Tuple<Entry, int, int, int, int>> Arrange(IEnumerable<Entry> events) {
    List<Block> blocks = PlaceBlocks(events);
    return blocks.Select(b => Tuple.Create(b.Entry, b.Start, b.End, b.Lane, b.Lanes)).ToList();
  }

  private static List<Block> PlaceBlocks(IEnumerable<Entry> events) {
    List<Block> blocks = new List<Block>();
    foreach (Entry entry in events) {
      int start;
      // Entries without a readable start time are left out; they are the all-day items.
      if (!TryMinutes(entry.Time, out start)) continue;
      int end;
      // A missing or non-positive end marks the block as open and gives it ShortEvent minutes of
      // height, capped at midnight.
      bool open = !TryMinutes(entry.EndTime, out end) || end <= start;
      if (open) end = Math.Min(start + ShortEvent, 24 * 60);
      blocks.Add(new Block { Entry = entry, Start = start, End = end, Open = open });
    }
    // Sorting by start, then longest first, puts the longest of several blocks that start together
    // in the leftmost lane; the title breaks any remaining tie so the order is stable.
    blocks = blocks.OrderBy(b => b.Start).ThenByDescending(b => b.End).ThenBy(b => b.Entry.Title).ToList();

    // Greedily place into the first lane that is free at the block's start time.
    // A lane's width is unknown until its group is complete, so blocks keep their overlap
    // group in a transient `Lanes` value that the drawing code turns into pixels.
    List<Block> group = new List<Block>();
    List<int> laneEnds = new List<int>();
    int groupEnd = -1;
    Action closeGroup = () => {
      foreach (Block block in group) block.Lanes = laneEnds.Count;
      group.Clear();
      laneEnds.Clear();
    };
    foreach (Block block in blocks) {
      // A block starting at or after the group's latest end cannot overlap anything in it, so the
      // group closes and lane numbering starts again at 0.
      if (group.Count > 0 && block.Start >= groupEnd) closeGroup();
      // Worked case: 09:00–10:00, 09:30–11:00 and 10:00–10:30 take lanes 0, 1 and 0, because lane
      // 0 is free again at 10:00; all three share one group and get Lanes = 2.
      int lane = laneEnds.FindIndex(end => end <= block.Start);
      if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(block.End); } else laneEnds[lane] = block.End;
      block.Lane = lane;
      // groupEnd is the latest end of any block in the group, not the end of the last one added.
      groupEnd = Math.Max(group.Count == 0 ? block.End : groupEnd, block.End);
      group.Add(block);
    }
    // Closes the final group; without this call the last blocks would keep a Lanes value of 0.
    closeGroup();
    return blocks;
  }

  // Minutes of the day covered by at least one event. Several clashing events are only
  // one stretch of the day, so summing the raw durations would count that time twice.
  internal static int BusyMinutes(IEnumerable<Entry> events) {
    // Works on a per-minute map of one day, so 09:00–10:00 and 09:30–11:00 give 120 minutes, not
    // 150.
    bool[] mask = new bool[24 * 60];
    foreach (Entry entry in events) {
      int start, end;
      // Entries without both times are skipped, and an end at or before the start marks nothing,
      // so open-ended events add no busy time.
      if (!TryMinutes(entry.Time, out start) || !TryMinutes(entry.EndTime, out end)) continue;
      for (int minute = start; minute < end; minute++) mask[minute] = true;
    }
    return mask.Count(value => value);
  }

  private void DrawSchedule() {
    // The day is copied into a local so the navigation lambdas use the day drawn here, even after
    // scheduleDay changes.
    DateTime day = scheduleDay, today = DateTime.Today;
    nowLine = null;
    Header("スケジュール", "1日の予定を時間ごとに管理", "予定を追加", () => Edit(null, true, day));
    DockPanel toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
    var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    nav.Children.Add(CalendarButton("今日", "今日へ移動", () => ShowSchedule(DateTime.Today)));
    Button previous = CalendarButton("‹", "前の日", () => ShowSchedule(day.AddDays(-1)));
    // Both arrows are disabled at the ends of the DateTime range, where AddDays would throw
    // ArgumentOutOfRangeException.
    previous.IsEnabled = day > DateTime.MinValue.Date;
    nav.Children.Add(previous);
    Button next = CalendarButton("›", "次の日", () => ShowSchedule(day.AddDays(1)));
    next.IsEnabled = day < DateTime.MaxValue.Date;
    nav.Children.Add(next);
    DockPanel.SetDock(nav, Dock.Right);
    toolbar.Children.Add(nav);

    List<Entry> dayEntries = entries.Where(e => InSchedule(e, day)).ToList();
    List<Entry> timed = dayEntries.Where(e => !string.IsNullOrEmpty(e.Time)).ToList();
    StackPanel summary = new StackPanel();
    StackPanel label = new StackPanel { Orientation = Orientation.Horizontal };
    label.Children.Add(Label(day.ToString("M月d日（dddd）", Ja), 22, WeekendInk(day.DayOfWeek, theme.Ink), FontWeights.SemiBold));
    if (day == today) {
      label.Children.Add(new Border {
        Background = theme.Tint, BorderBrush = theme.Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
        Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = Label("今日", 12, theme.Accent, FontWeights.SemiBold)
      });
    }
    summary.Children.Add(label);
    int busy = BusyMinutes(timed);
    // The busy text appears only when some timed event has a valid end; events with only a start
    // count toward the total but add no minutes.
    string meta = timed.Count == 0 ? "時間の決まった予定はありません" : "時間の決まった予定 " + timed.Count + " 件" + (busy > 0 ? "・予定が入っている時間 " + Duration(busy) : "");
    summary.Children.Add(Label(meta, 13, theme.Muted));
    toolbar.Children.Add(summary);
    content.Children.Add(toolbar);

    List<Entry> allDay = dayEntries.Where(e => string.IsNullOrEmpty(e.Time))
                                   .Concat(entries.Where(e => !e.IsEvent && IsDay(e, day)).OrderBy(e => e.Done).ThenByDescending(e => e.Priority)).ToList();
    // Counts events flagged NotInSchedule for this day, so the page can say they exist even though
    // they are not listed here.
    int hidden = entries.Count(e => e.IsEvent && e.NotInSchedule && IsDay(e, day));
    if (hidden > 0) {
      TextBlock note = Label("カレンダーだけに表示する予定が " + hidden + " 件あります。", 12, theme.Muted);
      note.Margin = new Thickness(2, -6, 0, 12);
      content.Children.Add(note);
    }
    if (allDay.Count > 0) AddSection(content, "終日の予定・この日の To Do", allDay, null, Button("＋  To Do", () => Edit(null, false, day)));

    Grid grid = Timeline(day, timed);
    // Claim everything that is left on screen: a window scrollbar beside an embedded
    // scrollbar reads as two scrollbars.
    ScrollViewer frame = new ScrollViewer {
      Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
    };
    // Applies the window's scrollbar style inside the timeline scroller as well.
    frame.Resources.Add(typeof(ScrollBar), scrollbarStyle);
    Border card = Card(frame, new Thickness(0));
    content.Children.Add(card);
    if (allDay.Count == 0) {
      TextBlock guide = Label("空いている時間を押すと、その時刻から予定を追加できます。", 12, theme.Muted);
      guide.Margin = new Thickness(2, 8, 0, 0);
      content.Children.Add(guide);
    }
    ScrollViewer outer = scroll;
    Action fit = () => {
      // The last page's handler stays on the outer scroller until the next schedule page
      // replaces it, so it can still fire for a card that is gone.
      if (!card.IsLoaded) return;            // the listener stays on, so resizing can't throw
      if (outer.ViewportHeight <= 0) return; // no height to fit to yet
      double top = card.TranslatePoint(new Point(0, 0), content).Y;
      // The timeline fills the space below the card's top, less a 26 px bottom margin and another
      // 26 px when the guide line is shown, but never drops below 300 px.
      frame.Height = Math.Max(300, outer.ViewportHeight - top - 26 - (allDay.Count == 0 ? 26 : 0));
    };
    // Removing the previous handler first leaves exactly one fit handler on the shared outer
    // scroller.
    if (scheduleFit != null) outer.SizeChanged -= scheduleFit;
    scheduleFit = (sender, args) => fit();
    outer.SizeChanged += scheduleFit;
    // Remember where the user left the timeline, so a refresh (a finished task below,
    // for instance) keeps that position.
    frame.ScrollChanged += (sender, args) => { if (frame.IsLoaded) scheduleOffset = frame.VerticalOffset; };
    // The flag is read once and cleared, so only the first draw after ShowSchedule jumps; later
    // redraws restore the saved offset.
    bool jump = scheduleJump;
    scheduleJump = false;
    double keep = scheduleOffset;
    card.Loaded += (sender, args) => {
      fit();
      // The layout update lets the new height take effect before scrolling, so the target offset
      // is within range.
      frame.UpdateLayout();
      if (!jump) { frame.ScrollToVerticalOffset(keep); return; }
      // Today scrolls to one hour before now; another day scrolls to the hour of its earliest
      // timed event, or to 08:00 when it has none.
      int hour = day == today
        ? Math.Max(0, DateTime.Now.Hour - 1)
        : timed.Count > 0 ? timed.Min(e => { int m; TryMinutes(e.Time, out m); return m; }) / 60 : 8;
      frame.ScrollToVerticalOffset(hour * HourHeight);
    };
    // Move the red line on its own, without redrawing. A new day means a new timeline.
    if (nowTimer == null) {
      // The timer is created once per window, and any later schedule draw reuses it.
      nowTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
      nowTimer.Tick += (sender, args) => {
        if (page != SchedulePage || nowLine == null) return;
        // After midnight the drawn day is no longer today, so the whole page is rebuilt instead of
        // moving the marker.
        if (nowLineDay != DateTime.Today) { Draw(); return; }
        Canvas.SetTop(nowLine, NowTop());
      };
      nowTimer.Start();
      Closed += (sender, args) => nowTimer.Stop();
    }
  }

  private static string Duration(int minutes) {
    // 90 gives "1時間30分", 120 gives "2時間", and 45 gives "45分".
    return minutes < 60 ? minutes + "分" : (minutes / 60) + "時間" + (minutes % 60 > 0 ? minutes % 60 + "分" : "");
  }

  // Pixel top of the red line: five minutes above the minute it is on.
  private static double NowTop() {
    DateTime now = DateTime.Now;
    // With HourHeight 52, 13:30 gives 702 − 5 = 697 px; the 5 px lift centres the marker on its
    // minute.
    return (now.Hour * 60 + now.Minute) * HourHeight / 60 - 5;
  }

  private Grid Timeline(DateTime day, List<Entry> timed) {
    // Rows are not used; every child is pinned by its top margin or canvas top within a fixed
    // height of 24 hours.
    Grid grid = new Grid { Height = 24 * HourHeight, Margin = new Thickness(0, 12, 14, 12) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());

    for (int hour = 0; hour < 24; hour++) {
      double top = hour * HourHeight;
      TextBlock time = Label(Clock(hour * 60), 12, theme.Muted);
      time.VerticalAlignment = VerticalAlignment.Top;
      time.HorizontalAlignment = HorizontalAlignment.Right;
      // The label is lifted 8 px so it sits on the hour's rule; the first hour is clamped to 0 so
      // it is not cut off.
      time.Margin = new Thickness(0, Math.Max(0, top - 8), 12, 0);
      grid.Children.Add(time);
      int start = hour * 60;
      // The last slot ends at LastMinute rather than 24:00, which Clock would print as an
      // out-of-range time.
      int end = hour == 23 ? LastMinute : start + 60;
      Button slot = Button(null, () => Edit(null, true, day, Clock(start), Clock(end)));
      slot.Height = HourHeight;
      slot.MinHeight = 0;
      slot.VerticalAlignment = VerticalAlignment.Top;
      slot.Margin = new Thickness(0, top, 0, 0);
      slot.ToolTip = Clock(start) + " から予定を追加";
      AutomationProperties.SetName(slot, day.ToString("M月d日", Ja) + " " + Clock(start) + " から予定を追加");
      Grid.SetColumn(slot, 1);
      grid.Children.Add(slot);
      grid.Children.Add(Rule(top, theme.Line, 1));
      grid.Children.Add(Rule(top + HourHeight / 2, theme.Line, 0.45));
    }
    grid.Children.Add(Rule(24 * HourHeight - 1, theme.Line, 1));

    Canvas layer = new Canvas();
    Grid.SetColumn(layer, 1);
    // The canvas is added after the slot buttons, so event blocks lie above them and take the
    // clicks.
    grid.Children.Add(layer);
    List<Block> placed = PlaceBlocks(timed);
    List<KeyValuePair<FrameworkElement, Block>> blocks = new List<KeyValuePair<FrameworkElement, Block>>();
    foreach (Block block in placed) {
      FrameworkElement element = EventBlock(block);
      // The block's top comes from its start minute; its height comes from ShowEventBlock.
      Canvas.SetTop(element, block.Start * HourHeight / 60 + 1);
      layer.Children.Add(element);
      blocks.Add(new KeyValuePair<FrameworkElement, Block>(element, block));
    }
    if (day == DateTime.Today) {
      Grid nowMarker = new Grid { Height = 10, IsHitTestVisible = false };
      nowMarker.Children.Add(new Border { Height = 2, Background = theme.Warning, Margin = new Thickness(4, 0, 0, 0) });
      nowMarker.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = theme.Warning, HorizontalAlignment = HorizontalAlignment.Left });
      Canvas.SetTop(nowMarker, NowTop());
      // The marker is moved 5 px left so the dot's centre sits on the column's edge.
      Canvas.SetLeft(nowMarker, -5);
      layer.Children.Add(nowMarker);
      nowLine = nowMarker;
      nowLineDay = day;
      AutomationProperties.SetName(nowMarker, "現在の時刻");
    }
    // Lane positions need the canvas's real width, which is known only after layout: with a width
    // of 600 and Lanes = 2, each lane is 300 px and lane 1 starts at 302 with a width of 297.
    layer.SizeChanged += (sender, args) => {
      double width = Math.Max(0, layer.ActualWidth - 2);
      foreach (KeyValuePair<FrameworkElement, Block> pair in blocks) {
        double lane = width / pair.Value.Lanes;
        Canvas.SetLeft(pair.Key, pair.Value.Lane * lane + 2);
        pair.Key.Width = Math.Max(0, lane - 3);
      }
      // The extra 5 px matches the marker's −5 left offset so the line reaches the right edge.
      if (nowLine != null) nowLine.Width = width + 5;
    };
    return grid;
  }

  private Border Rule(double top, Brush color, double opacity) {
    // Rules ignore hit testing so clicks fall through to the hour slot beneath them.
    Border rule = new Border { Height = 1, Background = color, Opacity = opacity, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, top, 0, 0), IsHitTestVisible = false };
    Grid.SetColumn(rule, 1);
    return rule;
  }

  private FrameworkElement EventBlock(Block block) {
    Entry entry = block.Entry;
    Button button = Button(null, () => Edit(entry, true, entry.Date), false, false, true);
    button.Background = theme.Tint;
    button.MinHeight = 0;
    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    ShowEventBlock(button, entry, block.Start, block.End, block.Open);
    // An open block is announced with its start time only, because its drawn end is not a real end
    // time.
    AutomationProperties.SetName(button, (block.Open ? entry.Time : TimeRange(entry)) + " " + entry.Title + "、編集");
    // The Block is passed along, so dragging works with the same minutes and open state used for
    // drawing.
    AttachEventDrag(button, block);
    return button;
  }
}
