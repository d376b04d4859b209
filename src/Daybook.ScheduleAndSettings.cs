/*
 * Builds the timed-event column and the "today" summary card, lets the user move and resize event
 * blocks by mouse, and draws the settings page. ShowEventBlock lays out one block, and
 * AttachEventDrag redraws it with it during a drag. DragTimes turns the pointer travel into
 * snapped times, and a finished drag is written back through Save. Settings changes go through
 * ChangeSettings, which saves a copy before swapping it in, then runs ApplyTaskbarMode and Draw.
 * IsFullscreen and KeepMiniVisible decide whether the small taskbar window is hidden while another
 * program fills the taskbar's monitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;

sealed partial class Daybook : Window
{
    /// <summary>
    /// Redraws an existing button as an event block for the minutes start to end. When open is
    /// true, the entry has no end time, so only the start is shown; end still sets the height.
    /// </summary>
    void ShowEventBlock(Button button, Entry entry, int start, int end, bool open)
    {
        // Heights are 2 px shorter than the slot so neighbouring blocks leave a gap, and never
        // less than 20 px so short entries stay clickable. For example, 15 minutes with HourHeight
        // 52 gives 11, which is raised to 20.
        double height = Math.Max(20, (end - start) * HourHeight / 60d - 2);
        string time = open ? Clock(start) : Clock(start) + "–" + Clock(end);
        string span = open ? "" : "（" + DurationText(end - start) + "）";
        var panel = new StackPanel();
        // Blocks under 40 px get one trimmed line with time and title. Taller blocks get title and
        // time on separate lines. Notes appear only from 80 px up, capped at height minus 48 so
        // they stay inside the block.
        if (height < 40)
        {
            var line = Label(time + span + "  " + entry.Title, 12, theme.Ink, FontWeights.SemiBold);
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(line);
        }
        else
        {
            var title = Label(entry.Title, 13, theme.Ink, FontWeights.SemiBold);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(title);
            panel.Children.Add(Label(time + span, 11, theme.Muted));
            if (height >= 80 && !string.IsNullOrWhiteSpace(entry.Notes))
            {
                var note = Label(entry.Notes, 11, theme.Muted);
                note.TextWrapping = TextWrapping.Wrap;
                note.TextTrimming = TextTrimming.CharacterEllipsis;
                note.MaxHeight = height - 48;
                panel.Children.Add(note);
            }
        }
        var bar = new Border { Width = 3, Background = theme.Accent, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 7, 0) };
        var row = new DockPanel();
        row.Children.Add(bar);
        row.Children.Add(panel);
        button.Content = row;
        button.Height = height;
        // Short blocks get less top padding and are centred vertically so their single line fits.
        button.Padding = new Thickness(5, height < 40 ? 1 : 4, 6, 2);
        button.VerticalContentAlignment = height < 40 ? VerticalAlignment.Center : VerticalAlignment.Top;
        button.ToolTip = entry.Title + "\n" + (open ? time + "（終了時刻なし）" : time + span)
            + (string.IsNullOrWhiteSpace(entry.Notes) ? "" : "\n" + entry.Notes)
            + "\n上下の端をドラッグして長さを、長押ししてから上下に動かして時刻を変えられます。";
        // The 1 px offset pairs with the 2 px height reduction, so the gap is split evenly above
        // and below the block.
        Canvas.SetTop(button, start * HourHeight / 60d + 1);
    }

    /// <summary>
    /// Snaps the minute offset to a multiple of SnapMinutes. Kind 2 moves only the start, and kind
    /// 3 moves only the end; the other edge stays put and the block keeps at least one snap of
    /// length. Any other kind shifts both ends and keeps the span. For example, with SnapMinutes
    /// 15, start 600, end 660 and an offset of 22 minutes, the offset rounds to 15, so a move gives
    /// 615–675.
    /// </summary>
    internal static Tuple<int, int> DragTimes(int kind, int start, int end, double movedMinutes)
    {
        int moved = (int)Math.Round(movedMinutes / SnapMinutes) * SnapMinutes;
        if (kind == 2) return Tuple.Create(Math.Max(0, Math.Min(start + moved, end - SnapMinutes)), end);
        if (kind == 3) return Tuple.Create(start, Math.Min(LastMinute, Math.Max(end + moved, start + SnapMinutes)));
        int span = end - start;
        // A moved block is clamped between minute 0 and LastMinute minus its span, so it never
        // leaves the day or shrinks.
        int newStart = Math.Max(0, Math.Min(start + moved, LastMinute - span));
        return Tuple.Create(newStart, newStart + span);
    }

    /// <summary>
    /// Wires press, move, release and capture-loss handlers into one state machine, with kind as
    /// the shared state. A press near the top or bottom edge starts a resize at once. A press
    /// elsewhere waits: holding for HoldMilliseconds turns it into a move, while releasing sooner
    /// counts as a click that opens the editor.
    /// </summary>
    void AttachEventDrag(Button button, Block block)
    {
        Entry entry = block.Entry;
        // Turns off the stylus press-and-hold gesture, because this handler uses its own hold to
        // start a move.
        Stylus.SetIsPressAndHoldEnabled(button, false);
        DragKind kind = DragKind.None;
        double downY = 0;
        Point downPoint = new Point();
        int start = block.Start;
        int end = block.End;
        var hold = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HoldMilliseconds) };
        var held = new Stopwatch();
        // Positions are measured against the block's parent. The button itself moves as it is
        // redrawn, so offsets measured against it would drift.
        Func<FrameworkElement> layer = () => VisualTreeHelper.GetParent(button) as FrameworkElement;
        Action beginMove = () =>
        {
            hold.Stop();
            kind = DragKind.Move;
            button.Opacity = 0.85;
            Panel.SetZIndex(button, 5);
            button.Cursor = Cursors.SizeAll;
        };
        Action restore = () =>
        {
            button.Opacity = 1;
            Panel.SetZIndex(button, 0);
            ShowEventBlock(button, entry, block.Start, block.End, block.Open);
        };
        hold.Tick += (sender, args) =>
        {
            hold.Stop();
            // The timer can fire after the press has ended or after a resize has started, so it
            // only starts a move if the press is still waiting and the left button is still down.
            if (kind != DragKind.Waiting || Mouse.LeftButton != MouseButtonState.Pressed) return;
            beginMove();
        };
        button.PreviewMouseLeftButtonDown += (sender, args) =>
        {
            if (layer() == null) return;
            Point p = args.GetPosition(button);
            // The top and bottom EdgeGrip pixels are resize handles, and the rest of the block is
            // a hold-to-move area.
            kind = p.Y <= EdgeGrip ? DragKind.Top : p.Y >= button.ActualHeight - EdgeGrip ? DragKind.Bottom : DragKind.Waiting;
            if (kind == DragKind.Waiting)
            {
                hold.Start();
                held.Restart();
            }
            else
            {
                Panel.SetZIndex(button, 5);
            }
            // Records where the press started so every later move can measure the total travel
            // from here.
            downY = args.GetPosition(layer()).Y;
            downPoint = p;
            start = block.Start;
            end = block.End;
            button.CaptureMouse();
            args.Handled = true;
        };
        button.PreviewMouseMove += (sender, args) =>
        {
            Point p = args.GetPosition(button);
            // With no drag under way, the move handler only sets a resize cursor over the edges.
            if (kind == DragKind.None)
            {
                button.Cursor = p.Y <= EdgeGrip || p.Y >= button.ActualHeight - EdgeGrip ? Cursors.SizeNS : null;
                return;
            }
            if (kind == DragKind.Waiting)
            {
                // This repeats the hold check here in case the timer tick has not run yet.
                if (held.ElapsedMilliseconds >= HoldMilliseconds) beginMove();
                else
                {
                    // Moving further than HoldWobble before the hold completes cancels the
                    // gesture. Kind is set to None before capture is released, so the
                    // LostMouseCapture handler ignores the release.
                    if (Math.Abs(p.Y - downPoint.Y) > HoldWobble || Math.Abs(p.X - downPoint.X) > HoldWobble)
                    {
                        hold.Stop();
                        kind = DragKind.None;
                        button.ReleaseMouseCapture();
                    }
                    return;
                }
            }
            if (layer() == null) return;
            // Converts pixel travel to minutes. Each move is computed from the block's original
            // times, so rounding errors do not add up over many events.
            double moved = (args.GetPosition(layer()).Y - downY) * 60 / HourHeight;
            Tuple<int, int> dragged = DragTimes((int)kind, block.Start, block.End, moved);
            start = dragged.Item1;
            end = dragged.Item2;
            // A bottom-edge drag gives an open entry a real end time, so the preview shows the
            // range while that edge is dragged.
            ShowEventBlock(button, entry, start, end, block.Open && kind != DragKind.Bottom);
            ScrollWhileDragging(button, args);
            args.Handled = true;
        };
        button.PreviewMouseLeftButtonUp += (sender, args) =>
        {
            hold.Stop();
            // Covers a hold that completed with no mouse movement, so neither the timer nor the
            // move handler started the move; release then applies the move here.
            if (kind == DragKind.Waiting && held.ElapsedMilliseconds >= HoldMilliseconds && layer() != null)
            {
                Tuple<int, int> dragged = DragTimes((int)DragKind.Move, block.Start, block.End, (args.GetPosition(layer()).Y - downY) * 60 / HourHeight);
                start = dragged.Item1;
                end = dragged.Item2;
                kind = DragKind.Move;
            }
            DragKind finished = kind;
            // Kind is cleared before the capture is released so LostMouseCapture does not restore
            // and redraw a second time.
            kind = DragKind.None;
            if (button.IsMouseCaptured) button.ReleaseMouseCapture();
            args.Handled = true;
            // A press that never became a drag is treated as a click and opens the editor for this
            // entry.
            if (finished == DragKind.Waiting)
            {
                restore();
                Edit(entry, true, entry.Date);
                return;
            }
            if (finished == DragKind.None) return;
            // A drag that snapped back to the original times saves nothing and only redraws the
            // block in its normal style.
            if (start == block.Start && end == block.End)
            {
                restore();
                return;
            }
            // Builds a replacement entry with the same field values and the new times. An open
            // entry keeps its existing EndTime unless its bottom edge was dragged.
            var moved = new Entry
            {
                Id = entry.Id,
                Title = entry.Title,
                Notes = entry.Notes,
                Date = entry.Date,
                IsEvent = entry.IsEvent,
                Done = entry.Done,
                Priority = entry.Priority,
                NotInSchedule = entry.NotInSchedule,
                Time = Clock(start),
                EndTime = block.Open && finished != DragKind.Bottom ? entry.EndTime : Clock(end)
            };
            // Saves the whole list with only this entry swapped in. If Save returns false, the
            // block is redrawn at its stored times.
            if (!Save(entries.Select(item => item.Id == entry.Id ? moved : item).ToList(), this)) restore();
        };
        // If capture is lost during a drag, for example to another window, the drag is dropped and
        // the block is redrawn at its stored times.
        button.LostMouseCapture += (sender, args) =>
        {
            if (kind == DragKind.None) return;
            hold.Stop();
            kind = DragKind.None;
            restore();
        };
        button.MouseLeave += (sender, args) => { if (kind == DragKind.None) button.Cursor = null; };
    }

    /// <summary>
    /// Walks up the visual tree to the nearest ScrollViewer. While the pointer is within 24 px of
    /// its top or bottom edge, it scrolls 12 px per mouse move in that direction. It does nothing
    /// if no ScrollViewer is found.
    /// </summary>
    static void ScrollWhileDragging(FrameworkElement element, MouseEventArgs args)
    {
        DependencyObject node = element;
        while (node != null && !(node is ScrollViewer)) node = VisualTreeHelper.GetParent(node);
        var scroll = node as ScrollViewer;
        if (scroll == null) return;
        double y = args.GetPosition(scroll).Y;
        if (y < 24) scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 12);
        else if (y > scroll.ViewportHeight - 24) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 12);
    }

    /// <summary>
    /// An entry shows in the schedule only if it is an event, is not marked NotInSchedule and falls
    /// on the given day according to IsDay.
    /// </summary>
    bool InSchedule(Entry entry, DateTime day)
    {
        return entry.IsEvent && !entry.NotInSchedule && IsDay(entry, day);
    }

    /// <summary>
    /// Fills the "today" card with the current event, the next event, a time bar and a count of
    /// finished events. With no timed events, it shows a hint and stops.
    /// </summary>
    void AddTodaySchedule(DateTime today)
    {
        List<Block> blocks = PlaceBlocks(entries.Where(e => InSchedule(e, today)));
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        Button open = Button("スケジュールを開く", () => ShowSchedule(today), false, false, false);
        DockPanel.SetDock(open, Dock.Right);
        header.Children.Add(open);
        header.Children.Add(Label("今日のスケジュール", 18, theme.Ink, FontWeights.SemiBold));
        content.Children.Add(header);
        var schedule = new StackPanel { Margin = new Thickness(15, 13, 15, 13) };
        content.Children.Add(Card(schedule, new Thickness(0, 0, 0, 20)));
        if (blocks.Count == 0)
        {
            schedule.Children.Add(Label("時間の決まった予定はありません。", 13, theme.Muted));
            var hint = Label("スケジュールで、時間ごとに予定を入れられます。", 12, theme.Muted);
            hint.Margin = new Thickness(0, 3, 0, 0);
            schedule.Children.Add(hint);
            return;
        }
        DateTime now = DateTime.Now;
        int minute = now.Hour * 60 + now.Minute;
        // If several events cover the current minute, the one that ends first is reported as
        // current.
        Block busy = blocks.Where(b => b.Start <= minute && minute < b.End).OrderBy(b => b.End).FirstOrDefault();
        Block next = blocks.Where(b => b.Start > minute).OrderBy(b => b.Start).FirstOrDefault();
        // Open events have no real end, so no remaining time is shown for them.
        if (busy != null) schedule.Children.Add(StatusLine("いま", TimeRange(busy.Entry) + "　" + busy.Entry.Title, busy.Open ? null : "あと " + Duration(busy.End - minute)));
        if (next != null) schedule.Children.Add(StatusLine("次", TimeRange(next.Entry) + "　" + next.Entry.Title, Duration(next.Start - minute) + "後"));
        if (busy == null && next == null) schedule.Children.Add(Label("今日の時間の決まった予定は、すべて終わりました。", 13, theme.Muted));
        // The bar covers at least 8:00 to 20:00 and widens to whole hours around earlier or later
        // events. For example, events 9:00–10:30 and 21:15–22:00 give first 8 and last
        // (1320+59)/60 = 22, a span of 840 minutes.
        int first = Math.Min(8, blocks.Min(b => b.Start) / 60);
        int last = Math.Max(20, (blocks.Max(b => b.End) + 59) / 60);
        double span = (last - first) * 60d;
        var bar = new Canvas { Height = 18, Background = theme.Hover, Margin = new Thickness(0, 12, 0, 4), ClipToBounds = true };
        var marks = new List<KeyValuePair<FrameworkElement, Block>>();
        foreach (Block block in blocks)
        {
            // Events that have already ended are drawn muted at 45% opacity.
            var piece = new Border
            {
                Height = 18,
                CornerRadius = new CornerRadius(3),
                Background = block.End <= minute ? theme.Muted : theme.Accent,
                Opacity = block.End <= minute ? 0.45 : 1,
                ToolTip = TimeRange(block.Entry) + " " + block.Entry.Title
            };
            bar.Children.Add(piece);
            marks.Add(new KeyValuePair<FrameworkElement, Block>(piece, block));
        }
        Border line = null;
        // The marker for the current time is added only when now falls inside the bar's range.
        if (minute >= first * 60 && minute <= last * 60)
        {
            line = new Border { Width = 2, Height = 18, Background = theme.Warning };
            bar.Children.Add(line);
        }
        // Canvas children need absolute positions, which depend on the bar's width. That width is
        // only known after layout, so positions are recalculated on every resize. Each piece is at
        // least 3 px wide, and the marker is centred on its minute.
        bar.SizeChanged += (sender, args) =>
        {
            double width = bar.ActualWidth;
            foreach (var pair in marks)
            {
                double position = (pair.Value.Start - first * 60) / span * width;
                Canvas.SetLeft(pair.Key, position + 1);
                pair.Key.Width = Math.Max(3, (pair.Value.End - pair.Value.Start) / span * width - 2);
            }
            if (line != null) Canvas.SetLeft(line, (minute - first * 60) / span * width - 1);
        };
        schedule.Children.Add(new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = bar });
        var scale = new Grid();
        // Labels the start, the integer midpoint and the end hour, all in one grid cell and
        // aligned left, centre and right. For 8 and 22, the midpoint is 15.
        foreach (int hour in new[] { first, (first + last) / 2, last })
        {
            var label = Label(Clock(hour * 60), 11, theme.Muted);
            label.HorizontalAlignment = hour == first ? HorizontalAlignment.Left : hour == last ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            scale.Children.Add(label);
        }
        schedule.Children.Add(scale);
        int finished = blocks.Count(b => b.End <= minute);
        string summary = "時間の決まった予定 " + blocks.Count + " 件のうち " + finished + " 件が終了";
        var text = Label(summary, 12, theme.Muted);
        text.Margin = new Thickness(0, 6, 0, 0);
        schedule.Children.Add(text);
    }

    /// <summary>
    /// Makes one status row: a tinted caption tag on the left, an optional muted note on the right
    /// and the trimmed title filling the space between.
    /// </summary>
    UIElement StatusLine(string caption, string text, string note)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var tag = new Border
        {
            Background = theme.Tint,
            BorderBrush = theme.Accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 40,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Label(caption, 12, theme.Accent, FontWeights.SemiBold)
        };
        ((TextBlock)tag.Child).HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(tag);
        if (note != null)
        {
            var when = Label(note, 12, theme.Muted);
            when.Margin = new Thickness(8, 0, 0, 0);
            // The note is docked right before the title is added, so the title takes the remaining
            // width and is trimmed first.
            DockPanel.SetDock(when, Dock.Right);
            panel.Children.Add(when);
        }
        var title = Label(text, 14, theme.Ink, FontWeights.SemiBold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(title);
        return panel;
    }

    /// <summary>
    /// Applies a change to a copy of the settings and saves it. Only after a successful save does
    /// the copy replace the live settings and the taskbar mode and screen get refreshed. If saving
    /// fails, the old settings stay in use.
    /// </summary>
    void ChangeSettings(Action<AppSettings> change)
    {
        AppSettings changed = settings.Copy();
        change(changed);
        try { changed.Save(store.FolderPath); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "設定を保存できませんでした。\n" + ex.Message, "Dayledge", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        settings = changed;
        ApplyTaskbarMode();
        Draw();
    }

    void ApplyTaskbarMode()
    {
        // Does nothing until hiddenInTray is set.
        if (hiddenInTray == null) return;
        if (settings.TaskbarMode == AppSettings.TaskbarAlways) {
            if (mini == null) ShowMini();
            return;
        }
        // In any mode other than always-on, an open mini window closes when the mode is never or
        // when the main window is showing and not minimised.
        if (mini != null && (settings.TaskbarMode == AppSettings.TaskbarNever || IsVisible && WindowState != WindowState.Minimized)) mini.Close();
    }

    void DrawSettings()
    {
        var intro = new StackPanel { Margin = new Thickness(0, 0, 0, 23) };
        intro.Children.Add(Label("設定", 32, theme.Ink, FontWeights.SemiBold));
        var note = Label("この PC での Dayledge の動作を設定します。設定は Google 連携では同期されません。", 14, theme.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 5, 0, 0);
        intro.Children.Add(note);
        content.Children.Add(intro);

        StackPanel group = SettingsGroup("タスクバーの表示");
        // Each row stores the chosen option's index. TaskbarMode is the index itself, while the
        // two-choice rows map index 1 to true.
        SettingRow(group, "表示するとき", "今日の予定と To Do を、タスクバーの上に小さく表示します。",
            new[] { "最小化したとき", "常に表示", "表示しない" }, settings.TaskbarMode, value => ChangeSettings(s => s.TaskbarMode = value));
        SettingRow(group, "全画面表示のとき", "動画、ゲーム、スライドショーなどを全画面で表示している間は、タスクバーの表示を隠します。",
            new[] { "隠す", "隠さない" }, settings.KeepOnFullscreen ? 1 : 0, value => ChangeSettings(s => s.KeepOnFullscreen = value == 1));
        // The side setting does not go through ChangeSettings. ChooseMiniSide handles it, then the
        // page is redrawn to show the new selection.
        SettingRow(group, "表示する位置", "タスクバーの左側か右側を選べます。",
            new[] { "左側", "右側" }, miniOnLeft ? 0 : 1, value =>
            {
                ChooseMiniSide(value == 0);
                Draw();
            });

        group = SettingsGroup("起動と終了");
        SettingRow(group, "閉じるボタン（×）", "通知領域に残すと、画面を閉じている間も Google 連携の同期とタスクバーの表示が続きます。",
            new[] { "通知領域に残す", "終了する" }, settings.QuitOnClose ? 1 : 0, value => ChangeSettings(s => s.QuitOnClose = value == 1));
        bool auto;
        // If the auto-start state cannot be read, it is shown as off.
        try { auto = AutoStart; } catch (Exception) { auto = false; }
        SettingRow(group, "Windows の起動時", "自動で起動すると、画面は開かずに通知領域だけで動きます。",
            new[] { "自動で起動する", "起動しない" }, auto ? 0 : 1, value =>
            {
                try { SetAutoStart(value == 0); } catch (Exception ex) { MessageBox.Show(this, "自動起動の設定を変更できませんでした。\n" + ex.Message, "Dayledge"); }
                Draw();
            });

        group = SettingsGroup("データ");
        var folder = Label("予定と To Do の保存先：" + store.FolderPath, 13, theme.Muted);
        folder.TextWrapping = TextWrapping.Wrap;
        folder.Margin = new Thickness(16, 12, 16, 14);
        group.Children.Add(folder);
    }

    StackPanel SettingsGroup(string title)
    {
        var heading = Label(title, 18, theme.Ink, FontWeights.SemiBold);
        heading.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(heading);
        var panel = new StackPanel();
        content.Children.Add(Card(panel, new Thickness(0, 0, 0, 22)));
        return panel;
    }

    /// <summary>
    /// Adds one setting with a button for each option. Every row after the first in a group is
    /// preceded by a 1 px divider.
    /// </summary>
    void SettingRow(Panel group, string title, string description, string[] options, int selected, Action<int> choose)
    {
        if (group.Children.Count > 0)
        {
            group.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(16, 0, 16, 0) });
        }
        var panel = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
        var name = Label(title, 14, theme.Ink, FontWeights.SemiBold);
        panel.Children.Add(name);
        var note = Label(description, 12, theme.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 2, 0, 9);
        panel.Children.Add(note);
        var choices = new WrapPanel();
        for (int index = 0; index < options.Length; index++)
        {
            // Copies the loop index so each button's lambda captures its own value. Clicking the
            // option that is already selected does nothing.
            int value = index;
            Button option = Button(options[index], () => { if (value != selected) choose(value); }, false, index == selected, true);
            option.Margin = new Thickness(0, 0, 6, 4);
            option.MinWidth = 76;
            // Screen readers get the setting name, the option and a marker on the selected option.
            AutomationProperties.SetName(option, title + " " + options[index] + (index == selected ? "（選択中）" : ""));
            choices.Children.Add(option);
        }
        panel.Children.Add(choices);
        group.Children.Add(panel);
    }

    /// <summary>
    /// Only a full-screen window that is not the given window counts, so the mini window cannot
    /// hide itself.
    /// </summary>
    static bool FullscreenInFront(IntPtr own)
    {
        IntPtr front = GetForegroundWindow();
        return front != own && IsFullscreen(front);
    }

    /// <summary>
    /// A window counts as part of the shell if its class name is in ShellClasses or its process
    /// name is in ShellProcesses. If the process cannot be opened, for example because it has
    /// exited, it is not counted.
    /// </summary>
    static bool IsShellWindow(IntPtr window, string kind)
    {
        if (Array.IndexOf(ShellClasses, kind) >= 0) return true;
        uint pid;
        GetWindowThreadProcessId(window, out pid);
        try { using (var process = Process.GetProcessById((int)pid)) return Array.IndexOf(ShellProcesses, process.ProcessName) >= 0; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns true only for a visible window that passes the attribute check and is not a shell
    /// window. It must also be on the same monitor as the Shell_TrayWnd taskbar, with its rectangle
    /// covering that monitor's full bounds. Any failed lookup returns false.
    /// </summary>
    internal static bool IsFullscreen(IntPtr front)
    {
        if (front == IntPtr.Zero || !IsWindowVisible(front)) return false;
        int cloaked;
        // If the attribute read succeeds and the value is nonzero, the window is not counted.
        if (DwmGetWindowAttribute(front, 14, out cloaked, 4) == 0 && cloaked != 0) return false;
        var kind = new StringBuilder(64);
        GetClassName(front, kind, kind.Capacity);
        if (IsShellWindow(front, kind.ToString())) return false;
        IntPtr taskbar = FindWindow("Shell_TrayWnd", null);
        IntPtr screen = MonitorFromWindow(front, 2);
        if (taskbar == IntPtr.Zero || screen != MonitorFromWindow(taskbar, 2)) return false;
        BarRect rect;
        var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
        if (!GetWindowRect(front, out rect) || !GetMonitorInfo(screen, ref info)) return false;
        return rect.Left <= info.Monitor.Left && rect.Top <= info.Monitor.Top
            && rect.Right >= info.Monitor.Right && rect.Bottom >= info.Monitor.Bottom;
    }

    /// <summary>
    /// Shows or hides the mini window and returns whether it is visible. fullscreenSince holds the
    /// UTC time the current full-screen block was first seen, or DateTime.MinValue when there is
    /// none.
    /// </summary>
    bool KeepMiniVisible()
    {
        bool blocked = !settings.KeepOnFullscreen && FullscreenInFront(new WindowInteropHelper(mini).Handle);
        if (!blocked) fullscreenSince = DateTime.MinValue;
        else if (fullscreenSince == DateTime.MinValue) fullscreenSince = DateTime.UtcNow;
        // A visible mini window is hidden only after the block has lasted FullscreenDelay, so
        // brief full-screen flickers do not hide it. A mini window that is already hidden stays
        // hidden at once.
        bool hide = blocked && (!mini.IsVisible || DateTime.UtcNow - fullscreenSince >= TimeSpan.FromMilliseconds(FullscreenDelay));
        if (hide)
        {
            if (mini.IsVisible)
            {
                // Any open popup is closed first so it does not stay on screen after its owner
                // hides.
                if (miniPopup != null) miniPopup.IsOpen = false;
                mini.Hide();
            }
            return false;
        }
        if (!mini.IsVisible) mini.Show();
        return true;
    }

    void OfferSetupGuide()
    {
        // The setup guide starts only when no settings file exists in the data folder.
        if (!File.Exists(AppSettings.PathIn(store.FolderPath))) StartGuide();
    }
}
