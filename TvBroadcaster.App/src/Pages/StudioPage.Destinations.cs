/*
 * Builds the rows of the streaming-destination list, opens the destination editor, shows upload
 * health and attaches the show tools. DestinationRow turns a badge, an optional status and an
 * optional Destination into a card with a status pill, a key button and an on/off switch. Toggling
 * a switch, adding a destination or editing one clears _destinationsKey and calls
 * UpdateDestinations, so the list is rebuilt. UpdateStreamStats sorts the engine's backlog into
 * Good, Slow or Poor. AttachShowTools does its one-time setup only once but subscribes
 * OnShowChanged on every call, so each call needs a matching DetachShowTools.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TvBroadcaster.App.Panels;
using TvBroadcaster.Core.Settings;
using TvBroadcaster.Media.Engine;

namespace TvBroadcaster.App.Pages;

public sealed partial class StudioPage
{
	// ---- where it goes: a quiet list. Each row names the destination and gives it
	// one switch.

	Border DestinationRow(string badge, string badgeBg, string badgeFg, string name,
		string sub, TargetStatus st, Destination? d)
	{
		// Three columns: the badge and the controls size to their content, and the text takes
		// whatever width is left.
		var row = new Grid { ColumnSpacing = 10 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// A badge of more than two characters drops from 16 to 10 points so it still fits the
		// 36-pixel square.
		row.Children.Add(new Border
		{
			Width = 36,
			Height = 36,
			CornerRadius = new CornerRadius(8),
			Background = B(badgeBg),
			VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock {
                Text = badge, FontWeight = FontWeights.Bold,
                FontSize = badge.Length > 2 ? 10 : 16, Foreground = B(badgeFg),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }
		});

		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(new TextBlock {
            Text = name, FontWeight = FontWeights.SemiBold, FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
		// The second line turns LiveTextBrush only when the status carries an error; a null status
		// reads as muted.
		text.Children.Add(new TextBlock
		{
			Text = sub, FontSize = 13.5,
			Foreground = B(st?.Error is not null ? "LiveTextBrush" : "MuteBrush"),
			TextWrapping = TextWrapping.Wrap
		});
		Grid.SetColumn(text, 1);
		row.Children.Add(text);

		var controls = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			VerticalAlignment = VerticalAlignment.Center
		};
		// A status pill appears whenever there is a status, and "Ready" appears only when there is
		// neither a status nor a destination; a destination without a status gets only its
		// buttons.
		if (st is not null)
		{
			// Any state other than Live, Failed or Reconnecting falls through to "Connecting" with
			// the warning tint.
			var (label, tint) = st.State switch
			{
				TargetState.Live => ("Live", "GoodBrush"),
				TargetState.Failed => ("Failed", "LiveBrush"),
				TargetState.Retrying => ("Retrying", "WarnBrush"),
				_ => ("Connecting", "WarnBrush")
			};
			controls.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(999),
				Padding = new Thickness(10, 4, 10, 4),
				Background = B(tint),
				VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock {
                    Text = label,
                    FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.Black)
                }
			});
		}
		else if (d is null)
			controls.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(999),
				Padding = new Thickness(10, 4, 10, 4),
				Background = B("Surface3Brush"),
				Child = new TextBlock {
                    Text = "Ready", FontSize = 13.5, FontWeight = FontWeights.Bold,
                    Foreground = B("Ink2Brush")
                }
			});
		if (d is not null)
		{
			Destination dest = d;
			// Nothing to switch on until it holds a key.
			var on = _studio.Settings.KeyOf(d) is { Length: > 0 } key;
			// The switch shows as on only if the destination is enabled and has a key, and it is
			// disabled while there is no key, so a keyless destination can't be turned on.
			var toggle = new ToggleSwitch
			{ IsOn = d.Enabled && on, OnContent = "", OffContent = "", MinWidth = 0, IsEnabled = on };
			Ui.AutomationName(toggle, (d.Kind == "custom" ? d.Name : "Stream to " + d.Name) + " on or off");
			ToolTipService.SetToolTip(toggle,
				on ? (d.Enabled ? "On: goes live with you" : "Off") : "Add the stream key first");
			// Saves the flag, then clears the cached key so UpdateDestinations rebuilds the rows;
			// it passes the engine stats only while a stream is running and otherwise passes null,
			// as when idle.
			toggle.Toggled += (_, _) => {
                _studio.SetDestinationEnabled(dest, toggle.IsOn);
                _destinationsKey = null;
                var stats = _studio.Engine?.Stats;
                UpdateDestinations(stats is { State: not StreamState.Off } ? stats : null);
            };
			var keyButton = new Button { Content = on ? "Edit" : "Add key", Padding = new Thickness(10, 4, 10, 4),
				Style = (Style)Application.Current.Resources["QuietButton"] };
			Ui.AutomationName(keyButton, (on ? "Edit " : "Add key for ") + d.Name);
			keyButton.Click += async (_, _) => await EditDestinationAsync(dest);
			controls.Children.Add(keyButton);
			controls.Children.Add(toggle);
		}
		Grid.SetColumn(controls, 2);
		row.Children.Add(controls);

		return new Border
		{
			Style = (Style)Application.Current.Resources["Card"],
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(10),
			Child = row
		};
	}

	// ---- destination editor ----
	async void OnAddDestination(object sender, RoutedEventArgs e)
	{
		// A new custom destination starts with an empty name and URL, and it joins the settings
		// only if the editor reports it saved, so cancelling leaves the list unchanged.
		var d = new Destination { Kind = "custom", Name = "", Url = "" };
		if (await EditDestinationAsync(d, isNew: true))
		{
			// The destination is added first and then saved, and the cleared key forces the list
			// to rebuild with the new row.
			_studio.Settings.Destinations.Add(d);
			_studio.Settings.Save();
			_destinationsKey = null;
			UpdateDestinations(null);
		}
	}

	async Task<bool> EditDestinationAsync(Destination d, bool isNew = false)
	{
		var saved = await DestinationEditor.EditAsync(XamlRoot, d, isNew);
		// Always refresh: the editor may have changed a name, which the list should
		// show even though the key still belongs to the same destination.
		_destinationsKey = null;
		UpdateDestinations(null);
		return saved;
	}

	// ---- healthy / slow / poor ----
	void UpdateStreamStats(StreamStats? s)
	{
		if (s is null || s.State == StreamState.Off)
		{
			// With no stats or an idle stream, all four readouts reset to a dash and the upload
			// colour goes back to plain ink.
			StatUpload.Text = StatDropped.Text = StatDelay.Text = StatReconnects.Text = "–";
			StatUpload.Foreground = B("InkBrush");
			return;
		}
		// The backlog picks the label: 250 ms gives Good, 450 ms gives Slow, and 1200 ms gives
		// Poor, while the delay readout shows the same 1200 ms as "1.2 s".
		var (upload, tint) = s.BacklogMs switch
		{
			< 300 => ("Good", "GoodBrush"),
			< 900 => ("Slow", "WarnBrush"),
			_ => ("Poor", "LiveTextBrush")
		};
		StatUpload.Text = upload;
		StatUpload.Foreground = B(tint);
		StatDropped.Text = s.DroppedFrames.ToString();
		StatDelay.Text = $"{s.BacklogMs / 1000.0:0.0} s";
		StatReconnects.Text = s.Reconnects.ToString();
	}

	// ---- show tools ----
	void AttachShowTools()
	{
		// The flag keeps the chips, the first tab choice and the keyboard accelerators from being
		// added twice when the page is attached again.
		if (!_showToolsReady)
		{
			_showToolsReady = true;
			BibleModeHost.Content = Ui.Chips(["Bible", "Lyrics"], 0, i =>
			{
				BibleTools.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
				LyricsTools.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
			});
			SelectTab("graphics");
			AddLyricKeys();
			AddSwitcherKeys();
		}
		// These subscriptions run on every attach, so DetachShowTools must remove each one or the
		// handler would fire twice.
		_studio.Graphics.Changed += OnShowChanged;
		_studio.Lyrics.Changed += OnShowChanged;
		_studio.Show.Changed += OnShowChanged;
		BuildCueStrip();
		UpdateSignalPath();
		AttachProducerDeck();
	}

	void DetachShowTools()
	{
		DetachProducerDeck();
		_studio.Graphics.Changed -= OnShowChanged;
		_studio.Lyrics.Changed -= OnShowChanged;
		_studio.Show.Changed -= OnShowChanged;
	}

	/// <summary>
	/// A change in graphics, lyrics or the show rebuilds both the cue strip and the signal path,
	/// routed through OnUi.
	/// </summary>
	void OnShowChanged() => Ui.OnUi(this, () => { BuildCueStrip(); UpdateSignalPath(); });
}
