/*
 * Drives the studio page's live status and broadcast controls. UpdateStatus rebuilds the meters,
 * badge, Go live button, network and stats text from _studio on every call. It starts the uptime
 * clock on the first on-air call, throttles viewer polls and dashboard heartbeats, and on the
 * first off-air call after being on air hands off to ShowBroadcastSummary. Going live passes
 * through a checklist dialog whose primary button unlocks only after a passing upload test, then
 * calls GoLive. Ending asks for confirmation and calls EndBroadcastAsync, so the next status call
 * sees the stream off air and shows the summary. The audio, quality, camera and microphone
 * handlers write straight into the studio's buses and settings, saving settings on each change.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Services;
using TvBroadcaster.Media.Audio;
using TvBroadcaster.Media.Network;
using TvBroadcaster.Media.Engine;

namespace TvBroadcaster.App.Pages;

/// <summary>
/// The everyday screen — a calm cockpit where the preview is the hero, every control
/// reads in plain language, and it never blames the viewer's connection.
/// </summary>
public sealed partial class StudioPage : Page
{
	/// <summary>
	/// Everything shown is recomputed from current state, so this can run repeatedly. The move
	/// between on air and off air is noticed by whether _liveSince is set, not by a stored previous
	/// state.
	/// </summary>
	private void UpdateStatus()
	{
		CheckCameraPicture();
		RefreshSourceBox();
		UpdateMenu();
		RefreshCameraList();
		var a = _studio.Audio;
		// A muted bus shows 0 on both meters whatever its real level, so the meter matches what is
		// sent.
		MicMeterSmall.Value = MicMeter.Value = a.Mic.Muted ? 0 : a.Mic.Level;
		PcMeterSmall.Value = PcMeter.Value = a.PcAudio.Muted ? 0 : a.PcAudio.Level;
		// Volume is 0 to 1 and is shown as a truncated percent, so 0.756 becomes "75%".
		MicPct.Text = a.Mic.Muted ? Lang.T("Muted") : $"{(int)(a.Mic.Volume * 100)}%";
		PcPct.Text = a.PcAudio.Muted ? Lang.T("Muted") : $"{(int)(a.PcAudio.Volume * 100)}%";
		MediaMeter.Value = a.Media.Muted ? 0 : a.Media.Level;

		RefreshScenes();
		UpdateRecording();
		var s = _studio.Engine?.Stats;
		// Connecting and Reconnecting count as on air, so the button already offers "End
		// broadcast" while the link is still being set up.
		var onAir = s is not null && s.State is StreamState.Live or StreamState.Connecting or StreamState.Reconnecting;
		if (s is null || !onAir)
		{
			// _liveSince set here means the previous call was on air, so this fires once per
			// broadcast, unless _countingDown is set. It may receive null stats if the engine is
			// gone.
			if (_liveSince is not null && !_countingDown) ShowBroadcastSummary(s);
			SetOffAir();
			UpdateDestinations(null); UpdateStreamStats(null);
			return;
		}

		// Only the first on-air call sets this, so uptime includes time spent connecting or
		// reconnecting; it also starts this broadcast's peak afresh.
		if (_liveSince is null) { _liveSince = DateTime.UtcNow; _peakViewers = null; }
		var uptime = DateTime.UtcNow - _liveSince.Value;
		var live = s.State == StreamState.Live;

		// One clear status — green = on air, amber = working on it, no in-between.
		LiveBadge.Background = B(live ? "LiveBrush" : "Surface3Brush");
		LiveBadgeDot.Fill = live ? new SolidColorBrush(Colors.White) : B("WarnBrush");
		LiveBadgeText.Text = live
			? $"{Lang.T("LIVE")} {uptime:hh\\:mm\\:ss}"
			: Lang.T(s.State == StreamState.Reconnecting ? "RECONNECTING…" : "CONNECTING…");
		Monitor.BorderBrush = B(live ? "LiveBrush" : "WarnBrush");
		ProgramChipBorder.Background = B("LiveTintBrush");
		ProgramChip.Foreground = B("LiveTextBrush");
		GoLiveText.Text = Lang.T("End broadcast");
		GoLiveButton.Background = B("LiveTintBrush");
		GoLiveButton.Foreground = B("LiveTextBrush");
		GoLiveButton.BorderBrush = B("LiveBrush");
		GoLiveDot.Fill = B("LiveTextBrush");

		// A send backlog above 800 ms turns the network dot amber; anything up to 800 counts as
		// good.
		var slow = s.BacklogMs > 800;
		NetDot.Fill = B(slow ? "WarnBrush" : "GoodBrush");
		NetText.Text = Lang.T(slow ? "Network slow" : "Network good");

		// Plain facts — no dropped-frame hot-spots, no codec names.
		StatsText.Text = $"{s.VideoKbps / 1000.0:0.0} Mbps {Lang.T(_studio.Settings.FixedKbps > 0 ? "fixed" : "auto")}   ·   " +
			$"{_studio.Target.Encoding.Fps} fps   ·   " + Lang.F("{0} dropped", s.DroppedFrames) + "   ·   " +
			Lang.F("Encoder {0}", EncoderName(s.Encoder));
		// Kbps shown as Mbps with one decimal, so 2480 becomes "2.5".
		QualityNow.Text = Lang.F("Now sending: {0} Mbps", (s.VideoKbps / 1000.0).ToString("0.0"));
		StreamError.Text = s.Error ?? "";
		UpdateDestinations(s);
		UpdateStreamStats(s);

		// Viewer count, polled slowly.
		var channel = _studio.Target?.ChannelId;
		// The poll time is stamped before the request starts, so a slow reply cannot trigger
		// overlapping polls. The task is not awaited and swallows its own errors.
		if (channel is not null && DateTime.UtcNow - _lastViewerPoll > TimeSpan.FromSeconds(15))
		{
			_lastViewerPoll = DateTime.UtcNow;
			_ = PollViewersAsync(channel);
		}

		// Heartbeat for panel channels so the dashboard shows this as Live.
		if (channel is not null && DateTime.UtcNow - _lastHeartbeat > TimeSpan.FromSeconds(30))
		{
			_lastHeartbeat = DateTime.UtcNow;
			// Sent every 30 seconds while on air; the task is not awaited and its result is
			// ignored, so a failed heartbeat does not hold up the status update.
			_studio.Api.HeartbeatAsync(channel, live, new { state = s.State.ToString().ToLowerInvariant(), bitrate_kbps = s.VideoKbps, bytes_sent = s.BytesSent, backlog_ms = s.BacklogMs, reconnects = s.Reconnects, destinations = s.Targets.Count }).ContinueWith(_ => { });
		}
	}

	private async System.Threading.Tasks.Task PollViewersAsync(string id)
	{
		try
		{
			var n = await _studio.Api.ViewersAsync(id);
			// This runs after the await, back on the page's context, so the controls can be set
			// directly.
			_viewers = n;
			// Peak is updated only when a count came back, so a null reply keeps the earlier peak.
			if (n is { } v) _peakViewers = Math.Max(_peakViewers ?? 0, v);
			ViewersText.Text = Lang.F("{0} watching", n);
			// A null count hides the viewer panel rather than showing an empty number.
			ViewersPanel.Visibility = n is null ? Visibility.Collapsed : Visibility.Visible;
		}
		catch { }
	}

	/// <summary>Friendly name for the hardware encoder ffmpeg actually used.</summary>
	public static string EncoderName(string ffName) => ffName switch
	{
		"h264_nvenc" => "NVIDIA NVENC",
		"h264_qsv" => "Intel Quick Sync",
		"h264_amf" => "AMD AMF",
		"h264_mf" => "Windows (Media Foundation)",
		"libopenh264" => "software (OpenH264)",
		_ => ffName,
	};

	/// <summary>
	/// Resets every element that UpdateStatus colours for on air, so no live styling survives the
	/// switch. With no target the stats line is left blank.
	/// </summary>
	private void SetOffAir()
	{
		LiveBadge.Background = B("Surface3Brush");
		LiveBadgeDot.Fill = B("MuteBrush");
		LiveBadgeText.Text = Lang.T("OFF AIR");
		Monitor.BorderBrush = B("Line2Brush");
		ProgramChipBorder.Background = B("Surface2Brush");
		ProgramChip.Foreground = B("Ink2Brush");
		GoLiveText.Text = Lang.T("Go live");
		GoLiveButton.Background = B("LiveBrush");
		GoLiveButton.Foreground = new SolidColorBrush(Colors.White);
		GoLiveDot.Fill = new SolidColorBrush(Colors.White);
		NetDot.Fill = B("MuteBrush");
		NetText.Text = Lang.T("Off air");
		ViewersPanel.Visibility = Visibility.Collapsed;
		StatsText.Text = _studio.Target is { } t ? Lang.F("Ready · {0}×{1} at {2} fps", t.Encoding.Width, t.Encoding.Height, t.Encoding.Fps) : "";
		QualityNow.Text = "";
	}

	/// <summary>Go live — runs the checklist first. Nothing is risked until it passes.</summary>
	private async void OnGoLive(object sender, RoutedEventArgs e)
	{
		// The same button ends the broadcast while live, but only after the confirmation dialog.
		if (_studio.IsLive) { await ConfirmEndAsync(); return; }
		var target = _studio.Target;
		if (target is null) { await new ContentDialog { XamlRoot = XamlRoot, Title = Lang.T("No channel selected"), Content = Lang.T("Add your TV channel's link first."), CloseButtonText = Lang.T("OK") }.ShowAsync(); return; }

		var panel = new StackPanel { Spacing = 10 };
		var dialog = new ContentDialog
		{
			XamlRoot = XamlRoot,
			Title = Lang.T("Before you go live"),
			CloseButtonText = Lang.T("Not yet"),
			PrimaryButtonText = Lang.T("Go live"),
			IsPrimaryButtonEnabled = false,
			DefaultButton = ContentDialogButton.Primary,
			Content = panel,
		};

		panel.Children.Add(Check(Lang.T("TV channel"), target.Name, true));
		// The first four rows are always marked as passing; only the connection row below can show
		// a warning.
		panel.Children.Add(Check(Lang.T("Picture source"), SourceChip.Text, true));
		panel.Children.Add(Check(Lang.T("Camera"), _studio.Camera is { } cam ? cam.Device : Lang.T("not found"), true));
		panel.Children.Add(Check(Lang.T("Audio"), _studio.Audio.Mic.HasSource ? Lang.T("Microphone on") : Lang.T("no microphone"), true));

		// Connection quality — the one check that can back you off into a warning.
		var state = Check(Lang.T("Viewers' connection"), Lang.T("Not tested yet"), true);
		panel.Children.Add(state);
		string spot = _studio.Settings.TestSpot;
		// With no test endpoint configured the test cannot run, so the Go live button stays
		// disabled.
		var test = new Button { Content = Lang.T("Test my connection"), IsEnabled = spot.Length > 0 };
		var bar = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, Visibility = Visibility.Collapsed };
		test.Click += async (_, _) =>
		{
			(test.IsEnabled, bar.Visibility) = (false, Visibility.Visible);
			state.Opacity = .5;
			string detail; bool good;
			try
			{
				double mbps = await NetworkCheck.MeasureUploadAsync(spot);
				// Requires 25% headroom over the target bitrate, rounded up. At 2500 kbps, 1.25 ×
				// 2.5 = 3.125, so 4 Mbps is needed.
				int need = (int)Math.Ceiling(1.25 * _studio.Target.Encoding.VideoKbps / 1000.0);
				good = mbps >= need;
				detail = Lang.F("{0} Mbps available · need ~{1}", Math.Round(mbps, 1), need);
			}
			catch (Exception ex) { good = false; detail = ex.Message.Split('.')[0]; }
			var row = Check(Lang.T("Viewers' connection"), detail, good);
			// The old row is swapped in place by index, so the result keeps its position, and
			// state is updated so a repeat test finds the new row.
			panel.Children[panel.Children.IndexOf(state)] = row;
			state = row;
			(test.IsEnabled, bar.Visibility) = (true, Visibility.Collapsed);
			// Go live stays enabled only while the latest test passed; a failed retest disables it
			// again.
			dialog.IsPrimaryButtonEnabled = good;
		};
		panel.Children.Add(test);
		panel.Children.Add(bar);
		panel.Children.Add(new TextBlock { Text = Lang.T("Don't stream over mobile data — a hotspot isn't fast enough."), FontSize = 13, Opacity = .85 });

		var result = await dialog.ShowAsync();
		if (result != ContentDialogResult.Primary) return;

		// A refusal, such as a channel with no stream server or key yet, is shown as it is.
		try { _studio.GoLive(); }
		catch (Exception ex) { ShowToast(ex.Message); }
	}

	/// <summary>One checklist row.</summary>
	private static Border Check(string what, string detail, bool ok)
	{
		// Three columns: status icon, label taking the free width, and detail at the right,
		// coloured to match the icon.
		var row = new Grid { ColumnSpacing = 12 };
		row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		row.Children.Add(new FontIcon { Glyph = ok ? "\uE73E" : "\uE7BA", FontSize = 15, Foreground = B(ok ? "GoodBrush" : "WarnBrush") });
		var l = new TextBlock { Text = what, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15 };
		Grid.SetColumn(l, 1); row.Children.Add(l);
		var d = new TextBlock { Text = detail, FontSize = 14.5, Foreground = B(ok ? "GoodBrush" : "WarnBrush") };
		Grid.SetColumn(d, 2); row.Children.Add(d);
		return new Border { Background = B("Surface3Brush"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = row };
	}

	private async System.Threading.Tasks.Task ConfirmEndAsync()
	{
		// Close is the default button, so pressing Enter keeps the broadcast running.
		if (await new ContentDialog
		{
			XamlRoot = XamlRoot, Title = Lang.T("End your broadcast?"),
			Content = Lang.T("Viewers will see the channel go off air."),
			PrimaryButtonText = Lang.T("End broadcast"), CloseButtonText = Lang.T("Keep going"), DefaultButton = ContentDialogButton.Close,
		}.ShowAsync() == ContentDialogResult.Primary)
			await _studio.EndBroadcastAsync();
	}

	// ── Audio ─────────────────────────────────────────────────────────────────

	private AudioBus Bus(object? tag) => tag as string switch
	{
		"mic" => _studio.Audio.Mic, "pc" => _studio.Audio.PcAudio, _ => _studio.Audio.Media,
	};

	/// <summary>
	/// Any tag other than "mic" or "pc", null included, maps to the media bus. The slider's 0–100
	/// value becomes 0–1, so 75 sets 0.75.
	/// </summary>
	private void OnVolume(object sender, RangeBaseValueChangedEventArgs e)
	{
		var slider = (Slider)sender;
		var b = Bus(slider.Tag);
		b.Volume = (float)(e.NewValue / 100.0);
		// Only the media volume is written to the store and saved.
		if ((string?)slider.Tag == "media")
		{
			_studio.Store.MediaVolume = b.Volume;
			_studio.Store.Save();
		}
	}
	private void OnMute(object sender, RoutedEventArgs e)
	{
		var btn = (ToggleButton)sender;
		var b = Bus(btn.Tag);
		// The bus's mute follows the toggle's checked state; the label then mirrors it.
		b.Muted = btn.IsChecked == true;
		btn.Content = b.Muted ? "Muted" : "Mute";
	}

	// ── Quality / tools ───────────────────────────────────────────────────────

	private void OnQuality(object sender, SelectionChangedEventArgs e)
	{
		if (QualityChoice is null || FixedPicker is null) return;               // fires during InitializeComponent
		bool fixedMode = QualityChoice.SelectedIndex == 1;
		FixedPicker.Visibility = fixedMode ? Visibility.Visible : Visibility.Collapsed;

		// Picker index to kbps: 0 → 800, 1 → 1500, 3 → 4000, 4 → 6000, and index 2 or anything
		// else → 2500. Auto stores 0 and passes null to the engine, and 0 makes the stats line say
		// "auto".
		int kbps = fixedMode ? FixedPicker.SelectedIndex switch { 0 => 800, 1 => 1500, 3 => 4000, 4 => 6000, _ => 2500 } : 0;
		_studio.Settings.FixedKbps = kbps;
		_studio.Settings.Save();
		_studio.Engine?.SetFixedBitrate(kbps > 0 ? kbps : null);
	}

	private void OnCameraPicked(object sender, SelectionChangedEventArgs e)
	{
		// Choosing the camera already in use does nothing, so it is neither saved again nor
		// switched.
		if (CameraPicker.SelectedItem is not string name || name == _studio.Camera?.Device) return;
		_studio.Settings.CameraName = name;
		_studio.Settings.Save();
		_studio.SwitchCamera(name);
		CameraError.Visibility = Visibility.Collapsed;
	}

	private void OnMicPicked(object sender, SelectionChangedEventArgs e)
	{
		if (MicPicker.SelectedItem is not string name) return;
		// Compares with the saved microphone, or with the system default when none is saved, so
		// picking the current one does nothing.
		if (name == (_studio.Settings.MicName ?? AudioEngine.DefaultMicrophone())) return;
		_studio.Settings.MicName = name;
		_studio.Settings.Save();
		_studio.Audio.SwitchMic(name);
	}

	private void OnSwitchChannel(object sender, RoutedEventArgs e)
	{
		// Switching channels is blocked while live or recording, as on the Settings page.
		if (_studio.IsLive || _studio.IsRecording) return;
		// Back to wherever the channel was chosen from.
		Frame.Navigate(_studio.Settings.Mode == "meltarel" ? typeof(ChannelsPage) : typeof(StreamKeyPage));
	}
}
