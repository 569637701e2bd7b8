/*
 * Sizes the preview monitor, switches the tool tabs, sums up what is on air and draws the
 * run-of-show cue strip, and it also wires the studio's keyboard shortcuts. BuildCueStrip clears
 * the strip and rebuilds every card from _studio.Show. The card buttons and the right-click menu
 * only call Show.Take, Clear, Move and Remove, so the strip catches up through the Show.Changed
 * subscription. Lyric keys are hidden accelerators, while Ctrl+R stands down whenever BusyWithKeys
 * sees a text-entry control in focus. AttachSources subscribes to camera and switcher changes and
 * then builds the camera list and the source box fresh.
 */

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Services;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage
{
	// Every time the preview area changes size, fit a 16:9 rectangle inside it.
	void OnMonitorAreaSize(object sender, SizeChangedEventArgs e)
	{
		var w = e.NewSize.Width;
		var h = e.NewSize.Height;
		// A zero or negative size, such as a collapsed area, is skipped so the monitor never
		// collapses to nothing.
		if (w <= 0 || h <= 0) return;
		// In a 1600×700 area, 700×16/9 ≈ 1244 is smaller, so the monitor is 1244×700; in a
		// 1000×900 area, 1000 wins and the height is 562.5.
		var fit = Math.Min(w, h * 16 / 9);
		Monitor.Width = fit;
		Monitor.Height = fit * 9 / 16;
	}

	// ---- signal path & cue strip ----
	void OnTab(object sender, RoutedEventArgs e)
		=> SelectTab((string)((Button)sender).Tag);

	void SelectTab(string tab)
	{
		GraphicsTools.Visibility = tab == "graphics" ? Visibility.Visible : Visibility.Collapsed;
		BiblePanelHost.Visibility = tab == "bible" ? Visibility.Visible : Visibility.Collapsed;
		MediaTools.Visibility = tab == "media" ? Visibility.Visible : Visibility.Collapsed;
		AudioPanel.Visibility = tab == "audio" ? Visibility.Visible : Visibility.Collapsed;
		StreamPanel.Visibility = tab == "stream" ? Visibility.Visible : Visibility.Collapsed;
		// Each tab button's Tag must match one of the tab strings above. The active one gets a
		// 3-pixel bottom border, bold text and the Surface2 background, and the rest go
		// transparent.
		foreach (var b in new[] { GraphicsTab, BibleTab, MediaTab, AudioTab, StreamTab })
		{
			bool on = (string)b.Tag == tab;
			b.BorderThickness = new Thickness(0, 0, 0, on ? 3 : 0);
			b.Foreground = B(on ? "InkBrush" : "MuteBrush");
			b.Background = on ? B("Surface2Brush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
			b.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
		}
	}

	// ---- signal path ----
	//
	// Show the scene first, then what is laid on top of it.
	void UpdateSignalPath()
	{
		var onAir = _studio.Graphics.State;
		// The scene falls back to "Camera" when a Screen scene has no screen, when a Media scene
		// has no current item, or when the scene is anything else.
		var parts = new List<string>
		{
			_studio.Scene switch
			{
				Scene.Screen when _studio.Screen is { } s => "Screen: " + s.Target.Name,
				Scene.Media when _studio.Deck.Current is { } m => "Media: " + m.Name,
				_ => "Camera"
			}
		};
		// Audio on the deck adds "Music" whatever the scene, so the chip can read "Camera + Music
		// + Verse + Clock".
		if (_studio.Deck.Current is { Kind: TvBroadcaster.Media.Video.MediaKind.Audio })
			parts.Add("Music");
		if (onAir.Verse is not null) parts.Add("Verse");
		if (onAir.Lyric is not null) parts.Add("Lyrics");
		if (onAir.LowerThird is not null) parts.Add("Lower third");
		if (onAir.Ticker is not null) parts.Add("Scrolling text");
		if (onAir.Clock) parts.Add("Clock");
		SourceChip.Text = string.Join(" + ", parts);
	}

	void OnAddCue(object sender, RoutedEventArgs e)
	{
		switch ((string)((MenuFlyoutItem)sender).Tag)
		{
			// Lower-third and ticker cues also bring up the Graphics tab, while verse and song
			// cues leave the tab alone; an unknown tag does nothing.
			case "lowerthird": GraphicsTools.AddLowerThirdCue(); SelectTab("graphics"); break;
			case "ticker": GraphicsTools.AddTickerCue(); SelectTab("graphics"); break;
			case "verse": BibleTools.AddCue(); break;
			case "song": LyricsTools.AddCue(); break;
		}
	}

	void BuildCueStrip()
	{
		var show = _studio.Show;
		// The cues are copied into a list once, so the count check and the loop both work from the
		// same set.
		var cues = show.Cues.ToList();
		RunOfShowHint.Visibility = cues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		CueStrip.Children.Clear();
		if (cues.Count == 0)
		{
			CueStrip.Children.Add(new TextBlock
			{
				Text = "Nothing lined up yet. Use \"+ Add to run of show\" in Graphics, Bible or Lyrics, or \"+ Add cue\".",
				FontSize = 13.5, Foreground = B("MuteBrush"), Margin = new Thickness(0, 6, 0, 6)
			});
			return;
		}
		// Next is read once and compared with each cue, so at most the matching card is marked
		// NEXT.
		var next = show.Next;
		foreach (var c in cues)
			CueStrip.Children.Add(CueCard(c, show.IsOnAir(c), c == next));
	}

	Border CueCard(Cue c, bool onAir, bool next)
	{
		// ON AIR wins over NEXT when a cue is both.
		var k = new TextBlock
		{
			Text = (onAir ? "ON AIR · " : next ? "NEXT · " : "") + c.KindLabel,
			FontSize = 11.5, FontWeight = FontWeights.Bold, CharacterSpacing = 60,
			Foreground = B(onAir ? "LiveTextBrush" : next ? "GoldTextBrush" : "MuteBrush")
		};
		var remove = new Button
		{
			Content = new FontIcon { Glyph = "\uE711", FontSize = 9 },
			Width = 22, Height = 22, Padding = new Thickness(0),
			Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
		};
		ToolTipService.SetToolTip(remove, "Remove from run of show");
		remove.Click += (_, _) => _studio.Show.Remove(c);

		var head = new Grid();
		head.Children.Add(k);
		head.Children.Add(remove);

		var title = new TextBlock
		{
			Text = c.Title, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1
		};
		// The button reads Clear while the cue is on air and Take otherwise; only a next cue that
		// is not on air gets the gold style.
		var act = new Button
		{
			Content = onAir ? "Clear" : "Take",
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Height = 30, Padding = new Thickness(0),
			Style = (Style)Application.Current.Resources[!onAir && next ? "GoldButton" : "QuietButton"]
		};
		// onAir is fixed when the card is built, so the button keeps that action until the next
		// Show change rebuilds the strip.
		act.Click += (_, _) => { if (onAir) _studio.Show.Clear(c); else _studio.Show.Take(c); };

		var inner = new StackPanel { Spacing = 6 };
		inner.Children.Add(head);
		inner.Children.Add(title);
		inner.Children.Add(act);

		var card = new Border
		{
			Width = 200,
			Padding = new Thickness(10, 8, 10, 10),
			CornerRadius = new CornerRadius(10),
			BorderThickness = new Thickness(onAir || next ? 2 : 1),
			BorderBrush = B(onAir ? "LiveBrush" : next ? "GoldBrush" : "Line2Brush"),
			Background = B(onAir ? "LiveTintBrush" : "Surface2Brush"),
			Child = inner
		};

		// Right-click moves the card along the run of show, or removes it like the x.
		var flyout = new MenuFlyout();
		var left = new MenuFlyoutItem { Text = "Move left" };
		// Left and right step the cue one place, by -1 and +1 in the run of show.
		left.Click += (_, _) => _studio.Show.Move(c, -1);
		var right = new MenuFlyoutItem { Text = "Move right" };
		right.Click += (_, _) => _studio.Show.Move(c, 1);
		var del = new MenuFlyoutItem { Text = "Remove" };
		del.Click += (_, _) => _studio.Show.Remove(c);
		flyout.Items.Add(left);
		flyout.Items.Add(right);
		flyout.Items.Add(new MenuFlyoutSeparator());
		flyout.Items.Add(del);
		card.ContextFlyout = flyout;
		return card;
	}

	// Studio-only: space advances the lyric, arrow keys and Page up/down step, and
	// Escape takes the words down. Scripture is deliberately not on them.

	void OnStudioKeyUp(object sender, KeyRoutedEventArgs e)
	{
		// The matching key-up for a swallowed Space down must not reach the
		// toggle's normal handling and fire it anyway.
		if (e.Key == Windows.System.VirtualKey.Space && _swallowSpaceUp)
		{
			e.Handled = true;
			_swallowSpaceUp = false;
		}
	}

	void AddLyricKeys()
	{
		// Hidden placement keeps the accelerator hints out of tooltips on the page.
		KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
		foreach (var key in new[] { Windows.System.VirtualKey.Space, Windows.System.VirtualKey.Right, Windows.System.VirtualKey.PageDown })
			Accel(key, _studio.Lyrics.Next);
		// Backspace, Left and Page Up go to Lyrics.Previous.
		foreach (var key in new[] { Windows.System.VirtualKey.Back, Windows.System.VirtualKey.Left, Windows.System.VirtualKey.PageUp })
			Accel(key, _studio.Lyrics.Previous);
		Accel(Windows.System.VirtualKey.Escape, _studio.Lyrics.Hide);
		var record = new KeyboardAccelerator
		{
			Key = Windows.System.VirtualKey.R, Modifiers = Windows.System.VirtualKeyModifiers.Control
		};
		record.Invoked += (_, e) =>
		{
			// Ctrl+R starts or stops recording, but stands down while someone is typing.
			if (BusyWithKeys()) return;
			e.Handled = true;
			// Passes RecButton as the sender with fresh event args, so the shortcut behaves the
			// same as clicking the record button.
			OnRecord(RecButton, new());
		};
		KeyboardAccelerators.Add(record);
	}

	// True while an editable text control owns the keyboard, so a plain accelerator
	// stands down instead of stealing keystrokes out of what the user is typing.
	bool BusyWithKeys()
	{
		if (XamlRoot is null) return false; // nothing to ask; let it run (page not loaded)
		// Controls not in this list, such as a focused Button or ToggleSwitch, do not block the
		// shortcut.
		var f = FocusManager.GetFocusedElement(XamlRoot);
		return f is TextBox or PasswordBox or AutoSuggestBox or ComboBox or ComboBoxItem or Slider or RadioButton
			or ListViewItem;
	}

	// ---- inputs: cameras and capture sources ----
	void AttachSources()
	{
		_studio.CamerasChanged += OnCamerasChanged;
		_studio.Switcher.Changed += OnSwitcherChanged;
		StartDeviceWatch();
		// The source-box key is cleared before the rebuild, as _destinationsKey is for
		// destinations, so the box is built fresh on attach.
		_sourceBoxKey = null;
		BuildCameraList();
		RefreshSourceBox();
	}
}
