using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed partial class Daybook : Window {
	/// <summary>
	/// Builds the duration row: an anchor button opening an hours/minutes popup, a "none" button
	/// that clears the value, and quick choices. Durations are whole minutes; null means none. The
	/// returned action sets the value from outside without calling change.
	/// </summary>
	private Action<int?> DurationPickerField(Panel panel, int? duration, Action<int?> change) {
		AddFieldLabel(panel, "所要時間");
		var row = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
		var options = new StackPanel { Width = 246, Margin = new Thickness(12) };
		var popup = new Popup();
		var columns = new UniformGrid { Columns = 2 };
		var itemStyle = TimeOptionStyle();
		var hours = TimeOptions(columns, "時間", Enumerable.Range(0, 24).Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray(), itemStyle);
		var minutes = TimeOptions(columns, "分", Enumerable.Range(0, 12).Select(value => (value * 5).ToString("00", CultureInfo.InvariantCulture)).ToArray(), itemStyle);
		options.Children.Add(columns);
		Button none = null;
		var anchor = Button(null, () => {
			// With no value the lists open at 60 minutes. Example: 95 selects hour index 1 and
			// minute index 3, which is 15. A value over 1435 or not a multiple of 5 has no exact
			// item.
			var current = duration ?? 60;
			hours.SelectedIndex = current / 60;
			minutes.SelectedIndex = (current % 60) / 5;
			popup.IsOpen = true;
		}, false, false, true);
		anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		Action showValue = () => {
			SetPickerValue(anchor, "所要時間", "\uE916", duration.HasValue ? DurationText(duration.Value) : "時間を選択");
			// The "none" button looks selected only while duration is null.
			none.Background = duration.HasValue ? theme.Card : theme.Tint;
			none.BorderBrush = duration.HasValue ? theme.Line : theme.Accent;
			AutomationProperties.SetName(none, "所要時間 なし"+(duration.HasValue ? "" : "（選択中）"));
		};
		none = Button("なし", () => {
			duration = null;
			change(null);
			showValue();
		}, false, false, true);
		none.Margin = new Thickness(7, 0, 0, 0);
		none.MinWidth = 64;
		DockPanel.SetDock(none, Dock.Right);
		row.Children.Add(none);
		row.Children.Add(anchor);
		panel.Children.Add(row);
		showValue();
		Action<int> pick = value => {
			duration = value;
			change(value);
			showValue();
			ClosePicker(popup, anchor);
		};
		var common = new UniformGrid { Columns = 4, Margin = new Thickness(0, 7, 0, 0) };
		var quickOptions = new[] { 15, 30, 60, 90 };
		for (var i = 0; i < quickOptions.Length; i++) {
			var length = quickOptions[i];
			var choice = Button(DurationText(length), () => pick(length));
			choice.Padding = new Thickness(2, 5, 2, 5);
			choice.Margin = new Thickness(2, 0, 2, 0);
			AutomationProperties.SetName(choice, "所要時間 "+DurationText(length));
			common.Children.Add(choice);
		}
		options.Children.Add(common);
		var actions = new DockPanel { LastChildFill = false, Margin = new Thickness(3, 8, 3, 0) };
		Action choose = () => {
			if (hours.SelectedIndex < 0 || minutes.SelectedIndex < 0) return;
			// Example: hour index 2 and minute index 6 give 150 minutes. Zero is refused, so
			// "none" is the only way to clear the value.
			var length = hours.SelectedIndex * 60 + minutes.SelectedIndex * 5;
			if (length == 0) return;
			pick(length);
		};
		var ok = Button("決定", choose, true);
		DockPanel.SetDock(ok, Dock.Right);
		actions.Children.Add(ok);
		var cancel = Button("キャンセル", () => ClosePicker(popup, anchor));
		cancel.Margin = new Thickness(0, 0, 5, 0);
		DockPanel.SetDock(cancel, Dock.Right);
		actions.Children.Add(cancel);
		options.Children.Add(actions);
		ConfigurePicker(panel, popup, anchor, options);
		// Layout runs before and after scrolling so the selected container exists before focus
		// moves to it; if it is missing, the list itself gets focus.
		popup.Opened += (sender, args) => {
			options.UpdateLayout();
			hours.ScrollIntoView(hours.SelectedItem);
			minutes.ScrollIntoView(minutes.SelectedItem);
			options.UpdateLayout();
			if (hours.ItemContainerGenerator.ContainerFromIndex(hours.SelectedIndex) is ListBoxItem item) item.Focus();
			else hours.Focus();
		};
		options.PreviewKeyDown += (sender, args) => {
			// Enter only confirms while focus is inside a list, so Enter on the OK or Cancel
			// button keeps its own action.
			if (args.Key != Key.Return || (!(args.OriginalSource is ListBox) && !(args.OriginalSource is ListBoxItem))) return;
			args.Handled = true;
			choose();
		};
		return value => {
			duration = value;
			showValue();
		};
	}
	private ListBox TimeOptions(Panel columns, string caption, int count, Style itemStyle) { return TimeOptions(columns, caption, Enumerable.Range(0, count).Select(value => value.ToString("00", CultureInfo.InvariantCulture)).ToArray(), itemStyle); }
	private ListBox TimeOptions(Panel columns, string caption, string[] items, Style itemStyle) {
		var column = new StackPanel { Margin = new Thickness(3, 0, 3, 0) };
		var label = AddFieldLabel(column, caption); label.Margin = new Thickness(4, 0, 0, 4);
		var list = new ListBox { Height = 196, Background = theme.Canvas, Foreground = theme.Ink, BorderBrush = theme.Line, FontSize = 14, ItemContainerStyle = itemStyle, ItemsSource = items };
		ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
		// Virtualization is off so ContainerFromIndex can find items scrolled out of view.
		VirtualizingPanel.SetIsVirtualizing(list, false);
		list.Resources.Add(typeof(ScrollBar), scrollbarStyle);
		AutomationProperties.SetLabeledBy(list, label);
		column.Children.Add(list); columns.Children.Add(column);
		return list;
	}
	/// <summary>
	/// Colours come in as DynamicResource keys filled from the theme, because the parsed XAML
	/// cannot refer to the theme object.
	/// </summary>
	private Style TimeOptionStyle() {
		var style = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ListBoxItem'>
        <Border Name='Item' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' CornerRadius='4' Margin='3,1' Padding='6,3'>
          <ContentPresenter HorizontalAlignment='Center'/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Item' Property='Background' Value='{DynamicResource TimeOptionHover}'/>
          </Trigger>
          <Trigger Property='IsSelected' Value='True'>
            <Setter TargetName='Item' Property='Background' Value='{DynamicResource TimeOptionSelected}'/>
            <Setter TargetName='Item' Property='BorderBrush' Value='{DynamicResource TimeOptionAccent}'/>
          </Trigger>
          <Trigger Property='IsKeyboardFocused' Value='True'>
            <Setter TargetName='Item' Property='BorderBrush' Value='{DynamicResource TimeOptionAccent}'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
		style.Resources.Add("TimeOptionHover", theme.Hover);
		style.Resources.Add("TimeOptionSelected", theme.Tint);
		style.Resources.Add("TimeOptionAccent", theme.Accent);
		return style;
	}
	private void SetPickerValue(Button anchor, string caption, string glyph, string value) {
		var content = new DockPanel();
		var icon = Glyph(glyph, theme.Accent, 15); icon.Margin = new Thickness(0,0,9,0); content.Children.Add(icon);
		var chevron = Glyph("\uE70D", theme.Muted, 11); DockPanel.SetDock(chevron, Dock.Right); content.Children.Add(chevron);
		content.Children.Add(Label(value, 14, theme.Ink, FontWeights.Normal));
		anchor.Content = content; AutomationProperties.SetName(anchor, caption+" "+value);
	}
	private void ConfigurePicker(Panel panel, Popup popup, Button anchor, Panel options) {
		// StaysOpen false closes the popup on any click outside it.
		popup.PlacementTarget = anchor; popup.Placement = PlacementMode.Bottom; popup.VerticalOffset = 4; popup.StaysOpen = false; popup.AllowsTransparency = true;
		var border = Card(options, new Thickness(0)); border.BorderBrush = theme.Muted;
		KeyboardNavigation.SetTabNavigation(border, KeyboardNavigationMode.Cycle);
		border.PreviewKeyDown += (sender, args) => {
			if (args.Key != Key.Escape) return;
			args.Handled = true;
			ClosePicker(popup, anchor);
		};
		popup.Child = border; panel.Children.Add(popup);
	}
	/// <summary>
	/// Focus goes back to the anchor so keyboard users keep their place after the popup closes.
	/// </summary>
	private static void ClosePicker(Popup popup, Button anchor) { popup.IsOpen = false; anchor.Focus(); }
	private TextBlock AddFieldLabel(Panel panel, string caption) {
		var label = Label(caption, 13, theme.Ink, FontWeights.SemiBold); label.Margin = new Thickness(0,0,0,4); panel.Children.Add(label); return label;
	}
	private TextBox Field(Panel panel, string caption, string value, int maxLength) {
		var label = AddFieldLabel(panel, caption);
		var box = new TextBox { Text = value, MaxLength = maxLength, Foreground = theme.Ink, Background = theme.Card, BorderBrush = theme.Line, CaretBrush = theme.Ink, SelectionBrush = theme.Accent, Padding = new Thickness(8, 6, 8, 5), FontSize = 14, Margin = new Thickness(0,0,0,9) };
		AutomationProperties.SetLabeledBy(box, label);
		panel.Children.Add(box); return box;
	}
	private Border Card(UIElement child, Thickness margin) {
		return new Border { Background = theme.Card, BorderBrush = theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Margin = margin, Child = child };
	}
	private Style ScrollbarStyle() {
		var style = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'>
  <Style.Resources>
    <Style TargetType='RepeatButton'>
      <Setter Property='Focusable' Value='False'/>
      <Setter Property='Template'>
        <Setter.Value><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></Setter.Value>
      </Setter>
    </Style>
  </Style.Resources>
  <Setter Property='Width' Value='12'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Border Background='{TemplateBinding Background}'>
          <Track Name='PART_Track' Orientation='Vertical' IsDirectionReversed='True'>
            <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
            <Track.Thumb>
              <Thumb MinHeight='18'>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border Background='{DynamicResource WelnelioScrollbarThumb}' CornerRadius='3' Margin='3,1'/>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
            <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
          </Track>
        </Border>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
		style.Resources.Add("WelnelioScrollbarThumb",theme.Muted);
		style.Setters.Add(new Setter(Control.BackgroundProperty,theme.Canvas));
		return style;
	}
	private Button Button(object caption, Action action, bool primary = false, bool selected = false, bool card = false) {
		var background = primary ? theme.Accent : (selected ? theme.Tint : (card ? theme.Card : Brushes.Transparent));
		var border = primary || selected ? theme.Accent : (card ? theme.Line : Brushes.Transparent);
		var foreground = primary ? theme.AccentInk : theme.Ink;
		var button = new Button { Content = caption, Background = background, BorderBrush = border, Foreground = foreground, Padding = new Thickness(11, 6, 11, 6), MinHeight = 34, FontSize = 13, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal };
		// The template is built in code so each button's colours come from the theme through
		// TemplateBinding and trigger setters that target the named Frame border.
		var root = new FrameworkElementFactory(typeof(Border), "Frame");
		root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
		root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
		root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
		root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
		presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
		presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
		presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
		root.AppendChild(presenter);
		var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
		var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
		if (!primary) hover.Setters.Add(new Setter(Border.BackgroundProperty, theme.Hover, "Frame"));
		hover.Setters.Add(new Setter(Border.BorderBrushProperty, primary ? theme.Ink : theme.Accent, "Frame"));
		template.Triggers.Add(hover);
		var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
		focused.Setters.Add(new Setter(Border.BorderBrushProperty, primary ? theme.Ink : theme.Accent, "Frame"));
		focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Frame"));
		template.Triggers.Add(focused);
		var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
		disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
		template.Triggers.Add(disabled);
		button.Template = template;
		button.Click += (sender, args) => action();
		return button;
	}
	
	private static TextBlock Label(string text, double size, Brush color, FontWeight weight = default(FontWeight)) {
		return new TextBlock { Text = text, FontSize = size, Foreground = color, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
	}
	private static TextBlock Glyph(string glyph, Brush color, double size) {
		return new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size, Foreground = color, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
	}
	private void StartGoogle() {
		syncStore = new SyncStore(store.FolderPath);
		confirmGoogle = text => MessageBox.Show(this, text, "Google 連携", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
		try {
			login = syncStore.LoadLogin();
			// When the local entry file is gone but sync state remains, the old records are
			// cleared so the next sync does not read the missing entries as local deletions.
			if (!store.Exists && syncStore.HasState) {
				var oldState = syncStore.LoadState(); oldState.Records.Clear(); syncStore.SaveState(oldState);
			}
		} catch (Exception ex) {login = null; syncError = "連携の情報を読み込めませんでした。" + ex.Message;}
		syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
		syncTimer.Tick += (sender, args) => SyncLater();
		syncSoon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
		syncSoon.Tick += (sender, args) => { syncSoon.Stop(); SyncLater(); };
		Loaded += (sender, args) => { syncTimer.Start(); SyncLater(); };
		// Activation syncs only when the last attempt was more than 30 seconds ago, so repeated
		// focus changes do not flood Drive.
		Activated += (sender, args) => { if (DateTime.UtcNow - lastAttempt > TimeSpan.FromSeconds(30)) SyncLater(); };
		Closing += FinishSync;
		// Cancelling the token on close stops a sync still in flight.
		Closed += (sender, args) => { syncTimer.Stop(); syncSoon.Stop(); if (syncSlot != null) syncSlot.Cancel(); };
	}
	/// <summary>
	/// Marks unsynced work, refreshes the tracked records against the current entries, then
	/// restarts the three second timer so a burst of edits causes one sync.
	/// </summary>
	private void EntriesChanged() {
		syncDirty = true;
		try {
			if (syncStore.HasState) {
				var state = syncStore.LoadState();
				state.Records = new List<SyncRecord>(SyncMerge.Detect(state.Records, entries).Values);
				syncStore.SaveState(state);
			}
		} catch (Exception) {}
		syncSoon.Stop(); syncSoon.Start();
	}
	/// <summary>
	/// Timer, debounce, load and activation all funnel here; the syncSlot check means at most one
	/// sync runs at a time and extra requests are simply dropped.
	/// </summary>
	private async void SyncLater() {
		if (!GoogleReady || syncSlot != null || entries == null) return;
		// The two minute token bounds a background sync; SyncAsync reuses it instead of creating
		// its own.
		var token = new CancellationTokenSource(TimeSpan.FromMinutes(2));
		syncSlot = token; syncError = null; lastAttempt = DateTime.UtcNow;
		try {
			var changed = await SyncAsync().ConfigureAwait(true);
			// The syncSlot == token check skips UI updates when the slot was taken over or
			// cleared while awaiting, for example when the window was closing.
			if (IsLoaded && syncSlot == token) {MarkSyncSaved(changed); if (page == 3) Draw();}
		} catch (DriveTimeoutException) {
			if (IsLoaded && syncSlot == token) {
				syncError = T("GoogleSyncTimedOut");
				if (page == 3) Draw();
			}
		} catch (DriveCancelledException) {
		} catch (Exception ex) {
			if (IsLoaded && syncSlot == token) {
				syncError = T("GoogleSyncFailed", ex.Message);
				if (page == 3) Draw();
			}
		} finally {if (syncSlot == token) syncSlot = null; token.Dispose();}
	}
	/// <summary>
	/// Closing is cancelled, one last sync is awaited, then Close is called again; by then
	/// IsEnabled is false, so the guard lets the second close through even when that sync failed
	/// or sent nothing. IsEnabled false also keeps the window from taking input meanwhile.
	/// </summary>
	private async void FinishSync(object sender, System.ComponentModel.CancelEventArgs args) {
		// Nothing to push and no sync running means the window may close at once.
		if (!IsEnabled || !GoogleReady || (!syncDirty && syncSlot == null)) return;
		args.Cancel = true; syncSoon.Stop(); syncTimer.Stop();
		Cursor = Cursors.Wait; syncError = null;
		// A running sync keeps its slot and its own bound until it ends, so two syncs never share
		// the store or a token; the final sync then takes the slot, bounded at ten seconds.
		while (syncSlot != null) await Task.Delay(100).ConfigureAwait(true);
		var token = syncSlot = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		// Any failure is ignored because the window closes regardless.
		try {if (await SyncAsync().ConfigureAwait(true)) MarkSyncSaved();} catch (Exception) {}
		finally {
			if (syncSlot == token) syncSlot = null;
			token.Dispose(); Cursor = null;
			IsEnabled = false; Close();
		}
	}
	private bool GoogleReady { get { return googleClient != null && login != null && loadError == null; } }
	/// <summary>
	/// Shares the single sync slot, syncSlot: when a caller already owns a token, that
	/// token is reused and left for the caller to clear; when none exists, this call takes an
	/// unbounded token and releases it in finally.
	/// </summary>
	internal async Task<bool> SyncAsync() {
		var token = syncSlot == null ? new CancellationTokenSource() : null;
		var owner = syncSlot ?? token;
		if (token != null) syncSlot = token;
		// Captured before any await so the finally clause only clears syncSlot when this call put
		// it there; SyncLater and FinishSync rely on this to keep their own slot.
		var holdsSlot = syncSlot == token;
		try {
			var client = drive ?? new GoogleDrive(googleClient, login.RefreshToken);
			var result = await client.SyncAsync(syncStore, owner.Token).ConfigureAwait(true);
			// The client is cached only after a sync succeeds, so a failure on the first attempt
			// leaves drive null and the next attempt builds it again.
			drive = client;
			lastSync = DateTime.UtcNow; syncError = null;
			// Entries are reloaded from the store only when the remote side changed active
			// entries, so an upload-only sync keeps the in-memory list.
			if (result.ActiveChanged) entries = store.Load();
			return result.ActiveChanged || result.HistoryUploaded;
		} catch (DriveTimeoutException) {drive = null; throw;} catch (DriveCancelledException) {throw;}
		catch (TaskCanceledException ex) {throw new DriveTimeoutException(T("GoogleSyncTimedOut"), ex);}
		catch (SyncException ex) when (ex.LoginExpired) {Disconnect(ex.Message); throw;}
		catch (Exception ex) {syncError = T("GoogleSyncFailed", ex.Message); if (IsLoaded) RefreshGooglePage(); throw;}
		finally {
			if (holdsSlot) {syncSlot = null;token.Dispose();}
		}
	}
#if CONNECT_ASYNC // from another version: nothing calls it (see README)
	internal async Task ConnectAsync() {
		var client = googleClient;
		var account = await client.ConnectAsync();
		login = syncStore.LoadLogin(); drive = new GoogleDrive(client, store.FolderPath, account);
		await SyncAsync(); store.NotifyExternalChanged(); RefreshGooglePage();
	}
#endif
	internal void Disconnect(string reason) {
		try {syncStore.DeleteLogin();} catch (Exception ex) {syncError = "連携を解除できませんでした。" + ex.Message; RefreshGooglePage(); return;}
		login = null; drive = null; lastSync = DateTime.MinValue; syncError = reason; RefreshGooglePage();
	}
	private void RefreshGooglePage() { if (page == 3) Draw(); }
	/// <summary>
	/// Syncs in the shared slot while the page shows it; with rethrow false a failure stays in
	/// syncError, which SyncAsync has set.
	/// </summary>
	private async Task RunSync(bool rethrow) {
		syncing = SyncAsync(); RefreshGooglePage();
		try {MarkSyncSaved(await syncing.ConfigureAwait(true));} catch (Exception) when (!rethrow) {}
		finally {syncing = null; RefreshGooglePage();}
	}
	private void SaveGoogle() { syncStore.SaveLogin(login); }
	private void MarkSyncSaved(bool changed) { MarkSyncSaved(); if (changed) Draw(); }
	private void MarkSyncSaved() { syncDirty = false; }
	private static string T(string key, params object[] args) {
		return string.Format(key == "GoogleSyncTimedOut" ? "同期が時間内に終わりませんでした。接続を確認してください。" : "同期できませんでした。{0}", args);
	}
}
