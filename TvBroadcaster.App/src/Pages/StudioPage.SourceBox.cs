/*
 * Fills the studio page's source box, or the camera deck when it is open, with controls for
 * whichever source is on: cameras, a shared screen or a clip. Choices made here go into the
 * switcher or into the store, which is saved at once. TickSourceBox then copies the deck's play
 * state, position and length back into the controls, and two flags stop those writes from turning
 * into seeks. Engine changes arrive through OnSwitcherChanged, which moves the refresh onto the UI
 * thread. SwitcherKey puts every input of the switcher box into one string, so the string changes
 * whenever any of them change.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using TvBroadcaster.Media.Video;

using static TvBroadcaster.App.Services.Lang;
using static TvBroadcaster.App.Panels.Ui;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using ScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode;
using ScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
namespace TvBroadcaster.App.Pages;

/// <summary>The switcher — what the audience is seeing.</summary>
public sealed partial class StudioPage : Page
{
    // The camera deck: the switcher and the source box changing places. One flag says which
    // way round; the flag never rebuilds anything itself.
    private ContentPresenter BoxHost => _deckOpen ? DeckHost : SourceBoxHost;
    /// <summary>
    /// Both properties read _deckOpen each time they are used, so content goes wherever the flag
    /// points at the moment it is assigned.
    /// </summary>
    private ContentPresenter BoxActions => _deckOpen ? DeckActions : SourceBoxActions;
    
/// <summary>
/// Builds the camera view: a header naming the program camera, an optional clip bar, and the
/// switcher itself.
/// </summary>
private void BuildCameraControls()
		{
			var sw = _studio.Switcher;
			var cams = sw.Cameras;
			string? live = sw.ProgramCamera;
			// Counts the program's slots beyond the first; with three slots it is 2, and the
			// header reads, for example, "CAM 2 · B + 2".
			int extra = sw.Program.Slots.Count - 1;

			Header("\uE714", "MintBrush",
				live == null ? T("No camera") :
				$"CAM {cams.IndexOf(live) + 1} · {live}" +
					(extra > 0 ? $" + {extra}" : ""));

			StackPanel? clipBar = null;
			var current = _studio.Deck.Current;
			// The clip bar appears only when the deck's current item is a video, so a playing clip
			// can still be paused or stopped while cameras are shown.
			if (current is { Kind: MediaKind.Video })
			{
				clipBar = Row();
				clipBar.Children.Add(new FontIcon
				{
					Glyph = "\uE8D6",
					FontSize = 14,
					Foreground = B("SkyBrush"),
					VerticalAlignment = VerticalAlignment.Center
				});
				clipBar.Children.Add(new TextBlock
				{
					Text = current.Name,
					VerticalAlignment = VerticalAlignment.Center,
					MaxWidth = 220,
					TextTrimming = TextTrimming.CharacterEllipsis
				});
				// The button always starts as Pause; TickSourceBox later sets its glyph and label
				// from deck.Playing when it finds the two-child panel it expects.
				_boxPlay = IconText("\uE769", "Pause",
					delegate { _studio.Deck.TogglePause(); }, "QuietButton");
				clipBar.Children.Add(_boxPlay);
				clipBar.Children.Add(IconText("\uE71A", "Stop",
					delegate { _studio.Deck.Stop(); }, "QuietButton"));
			}

			// The clip bar is passed in as the switcher's extra row, and BoxHost decides whether
			// it lands in the deck or in the source box.
			var switcher = BuildSwitcher(cams, clipBar);
			BoxHost.Content = switcher;
		}
		/// <summary>
		/// The screen share's controls in the source box: how it is laid out with the camera,
		/// PC audio, and the buttons to change or stop the share.
		/// </summary>
		private void BuildScreenControls()
		{
			var src = _studio.Screen;
			Header("\uE7F4", "SkyBrush", src.Target.Name);

			// How the shared screen and the camera stand together.
			var layout = Chips(new[] { "Screen only", "Side by side", "Camera in corner" },
				(int)_studio.Store.ScreenLayout,
				i => { _studio.Store.ScreenLayout = (SourceLayout)i; _studio.Store.Save(); }, 0);
			layout.Width = 420;

			// PC audio; the mute button elsewhere on the page is kept in step.
			var pc = new ToggleSwitch
			{
				IsOn = !_studio.Audio.PcAudio.Muted,
				OnContent = T("On"),
				OffContent = T("Off"),
				MinWidth = 0
			};
			// Only this direction is handled here: the switch drives the mute flag, then the
			// page's PcMute button is set to match it.
			pc.Toggled += (_, _) =>
			{
				_studio.Audio.PcAudio.Muted = !pc.IsOn;
				PcMute.IsChecked = _studio.Audio.PcAudio.Muted;
				PcMute.Content = T(_studio.Audio.PcAudio.Muted ? "Muted" : "Mute");
			};

			// Stop sharing hands the programme back to the camera or the media.
			SourceBoxHost.Content = Row(
				Labeled("LAYOUT", layout),
				Labeled("Include PC audio", pc),
				IconText("\uE70F", "Change…", async (_, _) => await PickScreen(), "QuietButton"),
				IconText("\uE71A", "Stop sharing", (_, _) => _studio.StopShare(switchScene: true), "QuietButton"));
			SourceBoxActions.Content = FtbButton();
		}

		/// <summary>
		/// The clip in the source box: its own controls, a layout chip and the way to bring
		/// it on air.
		/// </summary>
		private void BuildMediaControls()
		{
			var deck = _studio.Deck;
			Header("\uE8B2", "PurpleBrush", deck.Current?.Name ?? "");

			// The glyph and label start from deck.Playing, and each tick updates them after that.
			_boxPlay = IconText(deck.Playing ? "\uE769" : "\uE768",
				deck.Playing ? "Pause" : "Play", delegate { deck.TogglePause(); }, "GoldButton");
			_boxPlay.Height = 36;

			_boxSeek = new Slider
			{
				Minimum = 0,
				Maximum = 1,
				Width = 300,
				IsThumbToolTipEnabled = false,
				VerticalAlignment = VerticalAlignment.Center
			};
			// Handlers are added with handledEventsToo set to true, because Slider marks pointer
			// events as handled and ordinary += handlers would not see them.
			_boxSeek.AddHandler(UIElement.PointerPressedEvent,
				new PointerEventHandler((_, _) => _boxSeekDragging = true), true);
			_boxSeek.AddHandler(UIElement.PointerReleasedEvent,
				new PointerEventHandler((_, _) => EndBoxSeek()), true);
			_boxSeek.AddHandler(UIElement.PointerCaptureLostEvent,
				new PointerEventHandler((_, _) => EndBoxSeek()), true);
			// _boxSettingSeek is true only while TickSourceBox writes the slider, so those writes
			// move nothing. Without it, every tick would seek the deck to where it already is.
			_boxSeek.ValueChanged += (_, a) =>
			{
				if (_boxSettingSeek) return;
				// The position label follows the thumb at once; while dragging, the seek
				// itself waits for the release.
				if (_boxPos is not null) _boxPos.Text = Clock(a.NewValue);
				// A press sets _boxSeekDragging, so even a single click on the track waits for
				// EndBoxSeek before it seeks.
				if (!_boxSeekDragging) deck.Seek(a.NewValue);
			};
			_boxPos = new TextBlock
			{
				FontSize = 13,
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = B("Ink2Brush")
			};
			_boxDur = new TextBlock
			{
				FontSize = 13,
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = B("Ink2Brush")
			};

			var layout = Chips(new[] { "Full screen", "Side by side", "Camera in corner" },
				(int)_studio.Store.MediaLayout,
				i => { _studio.Store.MediaLayout = (SourceLayout)i; _studio.Store.Save(); }, 0);
			layout.Width = 400;

			var clipRow = Row(_boxPlay, _boxPos, _boxSeek, _boxDur,
				IconText("\uE893", "Next", delegate { deck.Next(); }, "QuietButton"),
				IconText("\uE71A", "Stop", delegate { deck.Stop(); }, "QuietButton"));

			SourceBoxActions.Content = FtbButton();
			StackPanel clip = new()
			{
				Spacing = 10
			};
			clip.Children.Add(clipRow);
			clip.Children.Add(Row(Labeled("SHOW THE VIDEO", layout)));
			SourceBoxHost.Content = clip;
		}
		/// <summary>
		/// Release and capture loss can both arrive for one gesture; the flag check lets only the
		/// first one seek.
		/// </summary>
		private void EndBoxSeek()
		{
			if (!_boxSeekDragging || _boxSeek == null) return;
			_boxSeekDragging = false;
			_studio.Deck.Seek(_boxSeek.Value);
		}

		/// <summary>
		/// Formats seconds: 75 becomes "1:15" and 3725 becomes "1:02:05". Negative values below an
		/// hour are clamped to 0.
		/// </summary>
		private static string Clock(double s) =>
			s >= 3600 ? TimeSpan.FromSeconds(s).ToString(@"h\:mm\:ss")
			          : TimeSpan.FromSeconds(Math.Max(0, s)).ToString(@"m\:ss");

		/// <summary>Keeps the switcher and the clip controls in step with the deck.</summary>
		private void TickSourceBox()
		{
			TickSwitcher();
			var deck = _studio.Deck;
			if (_boxPlay?.Content is StackPanel face && face.Children.Count == 2)
			{
				((FontIcon)face.Children[0]).Glyph = deck.Playing ? "\uE769" : "\uE768";
				((TextBlock)face.Children[1]).Text = T(deck.Playing ? "Pause" : "Play");
			}
			// While dragging, the tick leaves the slider and its label alone; ValueChanged keeps
			// the label with the thumb.
			if (_boxSeek == null || _boxSeekDragging) return;

			// The floor of 1 keeps Maximum above Minimum when the duration is 0. The position is
			// capped so the value never passes the maximum: with a duration of 0 and a position of
			// 3, the range is 0 to 1 and the thumb sits at 1.
			double length = Math.Max(1, deck.Duration);
			_boxSettingSeek = true;
			_boxSeek.Maximum = length;
			_boxSeek.Value = Math.Min(deck.Position, length);
			_boxSettingSeek = false;
			if (_boxPos != null) _boxPos.Text = Clock(deck.Position);
			if (_boxDur != null) _boxDur.Text = Clock(deck.Duration);
		}

		/// <summary>
		/// What the switcher box is drawn from: the show on air, the preview and transition
		/// settings, black and the camera list.
		/// </summary>
		private string SwitcherKey()
		{
			// Fields are joined with "|" and the cameras with ","; reordering the camera list
			// changes the key as well.
			var sw = _studio.Switcher;
			var st = _studio.Store;
			return $"{sw.Program.Key}|{st.PreviewFirst}|{sw.PreviewCamera}|{st.Transition}|{st.TransitionMs}|{sw.Black}|" +
			       string.Join(",", sw.Cameras);
		}

		/// <summary>The engine changed; refresh the source box and the tallies on the UI thread.</summary>
		private void OnSwitcherChanged()
		{
			// The engine may call this from another thread, and UI elements may only be touched on
			// the page's dispatcher thread.
			DispatcherQueue.TryEnqueue(() =>
			{
				RefreshSourceBox();
				UpdateTallies();
			});
		}
		/// <summary>
		/// Builds the camera buttons, plus arrangement, picker, transition and action controls when
		/// there are two or more cameras, laid out for the deck or the source box.
		/// </summary>
		private UIElement BuildSwitcher(List<string> cams, UIElement? extra)
		{
			var sw = _studio.Switcher;
			var st = _studio.Store;
			// With no cameras, only the message is returned and BoxActions keeps whatever it held.
			if (cams.Count == 0)
				return new TextBlock
				{
					Text = T("No camera found. Plug one in, or add a phone camera under Sources."),
					FontSize = 13.5, Foreground = B("MuteBrush"), TextWrapping = TextWrapping.Wrap
				};

			var show = sw.Program;
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			// The deck: the same buttons laid out as a grid, four to the row, while it is open.
			var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
			for (int q = 0; q < 4; q++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// Both lists start empty on every build. _thumbCams ends up in camera order, so index
			// i names the camera of tile i.
			_thumbCams.Clear();
			_tiles.Clear();
			for (int i = 0; i < cams.Count; i++)
			{
				var tile = CameraTile(i, cams[i]);
				if (_deckOpen)
				{
					// A new row starts at every fourth camera. With six cameras, i = 4 goes to row
					// 1, column 0, and i = 5 to row 1, column 1.
					if (i % 4 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
					Grid.SetRow(tile, i / 4); Grid.SetColumn(tile, i % 4);
					grid.Children.Add(tile);
				}
				else buttons.Children.Add(tile);
				_thumbCams.Add(cams[i]);
			}
			// Tallies are updated only after all tiles have been made.
			UpdateTallies();

			StackPanel follow = new()
			{
				Spacing = 6,
				VerticalAlignment = VerticalAlignment.Center
			};
			if (cams.Count > 1)
			{
				// The chip index is cast straight to CameraArrangement, so the order of the labels
				// is tied to the enum's value order.
				var laySel = Chips(new[] { "Single", "Side by side", "Picture in picture", "Grid" },
					(int)show.Arrangement, i => sw.SetArrangement((CameraArrangement)i), 0);
				laySel.Width = 450;

				var layoutRow = Row(laySel);
				var picks = Row();
				// The picker follows its OWN slot: asking by camera name would make two panes
				// on one camera both claim the selection.
				switch (show.Arrangement)
				{
					case CameraArrangement.SideBySide:
						picks.Children.Add(Inline("LEFT", SlotPicker(0, cams, show)));
						picks.Children.Add(SwapButton());
						picks.Children.Add(Inline("RIGHT", SlotPicker(1, cams, show)));
						break;
					case CameraArrangement.PictureInPicture:
						picks.Children.Add(Inline("FULL SCREEN", SlotPicker(0, cams, show)));
						picks.Children.Add(SwapButton());
						picks.Children.Add(Inline("IN THE BOX", SlotPicker(1, cams, show)));

						// The corner chip keeps the store's current size, and the size chip below
						// keeps the store's current corner, so changing one never resets the
						// other.
						var cornerSel = Chips(new[] { "◤", "◥", "◣", "◢" },
							Array.IndexOf(Corners, show.Corner),
							i => sw.SetPip(Corners[i], st.PipPercent), 0);
						cornerSel.Width = 136;
						ToolTipService.SetToolTip(cornerSel, T("BOX CORNER"));
						layoutRow.Children.Add(cornerSel);
						// A size not found in PipSizes shows the first chip, S, as selected.
						var sizeSel = Chips(new[] { "S", "M", "L" },
							Math.Max(0, Array.IndexOf(PipSizes, show.PipPercent)),
							i => sw.SetPip(st.PipCorner, PipSizes[i]), 0);
						sizeSel.Width = 108;
						ToolTipService.SetToolTip(sizeSel, T("BOX SIZE"));
						layoutRow.Children.Add(sizeSel);
						break;
					// With three panes the first is labelled BIG and the others 2 and 3; otherwise
					// the panes are numbered 1 to n.
					case CameraArrangement.Grid: // one picker per pane
						for (int i = 0; i < show.Slots.Count; i++)
							picks.Children.Add(Inline(
								i == 0 && show.Slots.Count == 3 ? "BIG" : $"{i + 1}", SlotPicker(i, cams, show)));
						break;
				}
				follow.Children.Add(Scroller(layoutRow));
				// Single adds no pickers, so no empty row is added.
				if (picks.Children.Count > 0) follow.Children.Add(Scroller(picks));

				var tranSel = Chips(new[] { "Cut", "Mix", "Dip", "Wipe" }, (int)st.Transition,
					i => sw.SetTransition((TransitionKind)i, st.TransitionMs), 0);
				tranSel.Width = 240;
				// A stored duration not found in Speeds shows "1 s" as selected without changing
				// the stored value.
				var speedIdx = Array.IndexOf(Speeds, st.TransitionMs);
				var spdSel = Chips(new[] { "½ s", "1 s", "2 s" }, speedIdx < 0 ? 1 : speedIdx,
					i => sw.SetTransition(st.Transition, Speeds[i]), 0);
				spdSel.Width = 140;

				var pvwSwitch = new ToggleSwitch
				{
					IsOn = st.PreviewFirst,
					OnContent = null,
					OffContent = null,
					MinWidth = 0,
					Width = 46
				};
				ToolTipService.SetToolTip(pvwSwitch, T("On: a camera button lines the camera up in preview (green). CUT or AUTO puts it on air."));
				AutomationName(pvwSwitch, T("Preview first"));
				// CUT and AUTO are only made while the box is being built; PreviewFirst is part of
				// SwitcherKey, so toggling it changes the key.
				pvwSwitch.Toggled += (_, _) => sw.SetPreviewFirst(pvwSwitch.IsOn);
				ToolTipService.SetToolTip(tranSel, T("TRANSITION"));
				var cutRow = Row(tranSel, spdSel, Inline("PREVIEW FIRST", pvwSwitch));

				var act = Row();
				if (st.PreviewFirst)
				{
					var cut = IconText("\uE8C6", "CUT", (_, _) => sw.Cut(), "QuietButton");
					ToolTipService.SetToolTip(cut, T("Preview straight to air (C)"));
					var auto = IconText("\uE768", "AUTO", (_, _) => sw.Auto(), "GoldButton");
					ToolTipService.SetToolTip(auto, T("Preview to air with the transition (A)"));
					// Both buttons stay disabled until a camera is in preview.
					cut.IsEnabled = auto.IsEnabled = sw.PreviewCamera != null;
					act.Children.Add(cut);
					act.Children.Add(auto);
				}
				// The FTB button is always the last action, whether or not preview-first is on.
				act.Children.Add(FtbButton());
				BoxActions.Content = act;
				follow.Children.Add(Scroller(cutRow));
			}
			else
			{
				follow.Children.Add(new TextBlock
				{
					Text = T("Add cameras under Sources to show several at once " +
						"(side by side, picture in picture or a grid)."),
					FontSize = 13.5, Foreground = B("MuteBrush"), TextWrapping = TextWrapping.Wrap,
					MaxWidth = 420
				});
				BoxActions.Content = FtbButton();
			}

			// The clip bar goes below every other control.
			if (extra != null) follow.Children.Add(Scroller(extra));

			// With the deck open, the tile grid sits above the controls in one column.
			if (_deckOpen)
			{
				StackPanel page = new StackPanel { Spacing = 14 };
				page.Children.Add(grid);
				page.Children.Add(follow);
				// StartThumbs is called only after the tiles and _thumbCams are complete, in both
				// layouts.
				StartThumbs();
				return page;
			}

			// Two columns: the camera buttons on the left, the rest of the controls on the right.
			var split = new Grid { ColumnSpacing = 14 };
			split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			split.ColumnDefinitions.Add(new ColumnDefinition());
			var buttonsBox = Scroller(buttons);
			// Wide camera rows scroll within 568 pixels instead of squeezing the controls column,
			// which takes the rest of the width.
			buttonsBox.MaxWidth = 568;
			buttonsBox.VerticalAlignment = VerticalAlignment.Center;
			split.Children.Add(buttonsBox);
			Grid.SetColumn(follow, 1);
			split.Children.Add(follow);
			StartThumbs();
			return split;
		}
		/// <summary>Label beside a control — the same inline pairing the card uses.</summary>
		private static StackPanel Inline(string label, UIElement content)
		{
			// The label passes through the same translation as other captions and uses the
			// SectionLabel style.
			StackPanel cell = new()
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				VerticalAlignment = VerticalAlignment.Center
			};
			cell.Children.Add(new TextBlock
			{
				Text = T(label),
				Style = (Style)Application.Current.Resources["SectionLabel"],
				VerticalAlignment = VerticalAlignment.Center
			});
			cell.Children.Add(content);
			return cell;
		}

		/// <summary>Horizontal scrolling for a control row, so a long row cannot overlap the next.</summary>
		private static ScrollViewer Scroller(UIElement content) => new()
		{
			Content = content,
			HorizontalScrollMode = ScrollMode.Enabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollMode = ScrollMode.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Padding = new Thickness(0, 0, 0, 4)
		};
    }
