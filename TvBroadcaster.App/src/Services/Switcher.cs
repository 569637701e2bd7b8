/*
 * Holds the on-air shot and the preview choice, and turns operator actions into a new slot order.
 * Every change to the order goes through Apply. Apply stores the order and arrangement, schedules
 * a save, rebuilds the program in Refresh and, unless nothing visible changes, starts a Move that
 * Picture blends frame by frame. The render path only reads whole references to _program and
 * _move, so every frame sees one complete shot. Fade to black runs on its own as a timestamped
 * level that BlackLevel reads.
 */
using TvBroadcaster.Media;
using TvBroadcaster.Media.Video;

namespace TvBroadcaster.App.Services;

/// <summary>
/// The switcher: which cameras are on air, in which slots and arrangement, and how a take gets there.
///
/// The first slot is the MAIN. With Preview First on, a camera is queued in Preview before it is
/// taken to Program; off, choosing a camera takes it straight to Program.
/// </summary>
public sealed class Switcher(Studio studio)
{
    private StudioStore Store => studio.Store;
    public event Action? Changed;

    /// <summary>What is on air. Swapped whole and never edited in place, so the render thread gets a snapshot.</summary>
    private Shot _program = new(CameraArrangement.Single, Array.Empty<string>(), PipCorner.BottomRight, 28);

    /// <summary>The attached cameras, the main one first, duplicates dropped.</summary>
    public List<string> Cameras
    {
        get
        {
            List<string> l = [];
            if (studio.Camera is { } main) l.Add(main.Device);
            // A new list is built on every read, so callers may change the returned list freely.
            l.AddRange(studio.ExtraCameras.Where(c => !l.Contains(c.Device)).Select(c => c.Device));
            return l;
        }
    }

    /// <summary>How many camera pictures this arrangement shows with this many cameras.</summary>
    public static int SlotsFor(CameraArrangement a, int cameras) =>
        Math.Min(cameras, a switch { CameraArrangement.Single => 1, CameraArrangement.PictureInPicture or CameraArrangement.SideBySide => 2, _ => 4 });

    /// <summary>
    /// This Volatile.Read pairs with the Volatile.Write in Refresh, so a render thread sees the
    /// latest whole Shot.
    /// </summary>
    public Shot Program => Volatile.Read(ref _program);
    /// <summary>What is on air. The first camera is the MAIN.</summary>
    public string? ProgramCamera => Program.Slots.FirstOrDefault();
    /// <summary>What is queued on the Preview bar.</summary>
    public string? PreviewCamera { get; private set; }
    /// <summary>Stage the next look in Preview, or cut straight to Program.</summary>
    public bool PreviewFirst => Store.PreviewFirst;
    /// <summary>
    /// The camera order: the remembered slots whose cameras are still attached, then any camera not
    /// yet placed, duplicates dropped. Remembered order comes first so a camera joining or leaving
    /// does not shuffle the slots that were already set.
    /// </summary>
    private List<string> Order()
    {
        List<string> order = Cameras;
        // Remembered slots that name a detached camera are dropped, and Distinct stops a stored
        // list that repeats a camera from filling two slots.
        List<string> slots = [.. Store.CameraSlots.Where(order.Contains).Distinct()];
        // For example, cameras [A,B,C] and remembered [C,X,A] give [C,A], and then B is appended,
        // making [C,A,B].
        slots.AddRange(order.Where(c => !slots.Contains(c)));
        return slots;
    }

    /// <summary>Put the program back in step with the camera list and arrangement.</summary>
    public void Refresh()
    {
        List<string> order = Order();
        CameraArrangement a = Store.CameraArrangement;
        // Only the first SlotsFor cameras go on air. With two cameras in Single, only order[0] is
        // shown, and with no cameras the slots are empty.
        Volatile.Write(ref _program, new(a, order.Take(SlotsFor(a, order.Count)).ToList(), Store.PipCorner, Store.PipPercent));
        List<string> cams = Cameras;
        // Preview is cleared if its camera has gone. It is then refilled with the first camera
        // that is not on air, or left null when the only camera is on air.
        if (PreviewCamera != null && !cams.Contains(PreviewCamera)) PreviewCamera = null;
        if (PreviewCamera == null || PreviewCamera == ProgramCamera) PreviewCamera = cams.FirstOrDefault(c => c != ProgramCamera);
    }

    /// <summary>Remember the order, show it, and start the look change toward it.</summary>
    private void Apply(List<string> order, CameraArrangement arrangement, TransitionKind kind)
    {
        Shot from = Program;            // what was on air, to be faded out
        // This lock matches the one in SaveNow, so a save never captures the new order alongside
        // the old arrangement.
        lock (Store) { Store.CameraSlots = order; Store.CameraArrangement = arrangement; }
        Store.Save();
        // Refresh reads back from the store, so the store has to be written before this call.
        Refresh();
        int ms = Store.TransitionMs;
        // No Move starts for a cut, a zero duration, an empty previous shot, an unchanged Key or a
        // scene other than Cameras. An unchanged Key happens, for example, when SetSlot swaps two
        // cameras that are both beyond the shown slots. Milliseconds are multiplied by 1000, so
        // 1000 ms becomes 1,000,000 in Clock.NowUs units.
        _move = kind == TransitionKind.Cut || ms <= 0 || from.Slots.Count == 0 || from.Key == Program.Key
            || studio.Scene != Scene.Camera ? null   // a dissolve comes off a live picture, not a plate
            : new(from, Clock.NowUs, ms * 1000L, kind);
        Changed?.Invoke();
    }

    /// <summary>
    /// Queue a camera. With Preview First off this takes in one move with the default transition.
    /// </summary>
    public void Select(string camera)
    {
        // With Preview First on, choosing the camera already on air does nothing and raises no
        // event.
        if (Store.PreviewFirst) { if (camera != ProgramCamera) { PreviewCamera = camera; Changed?.Invoke(); } }
        else Take(camera, Store.Transition);
    }

    /// <summary>
    /// Put a camera on air using a given transition. It lands at the MAIN, the no. 1 slot, and the
    /// camera that was there moves into the slot it left.
    /// </summary>
    public void Take(string camera, TransitionKind kind)
    {
        List<string> order = Order();
        int i = order.IndexOf(camera);
        // An index of 0 means the camera is already MAIN, and -1 means it is not attached. Both
        // return with no save, transition or event.
        if (i <= 0) return;
        string outCam = order[0];
        (order[0], order[i]) = (order[i], order[0]);
        Apply(order, Store.CameraArrangement, kind);
        // The camera just taken off air becomes Preview, so a second Cut swaps back. This
        // overrides the pick made by Refresh inside Apply and raises Changed a second time.
        if (Store.PreviewFirst) { PreviewCamera = outCam; Changed?.Invoke(); }
    }

    /// <summary>The cut: the camera in Preview goes on air at once, whatever transition is set.</summary>
    public void Cut() { if (PreviewCamera is { } p) Take(p, TransitionKind.Cut); }

    /// <summary>AUTO: the camera in Preview goes on air by the default transition, so it cannot pick cut.</summary>
    public void Auto() { if (PreviewCamera is { } p) Take(p, Store.Transition == TransitionKind.Cut ? TransitionKind.Mix : Store.Transition); }

    /// <summary>Put a camera at one slot, the assignment the drag and drop makes.</summary>
    public void SetSlot(int slot, string camera)
    {
        List<string> order = Order();
        int i = order.IndexOf(camera);
        // The method returns when the camera is not attached, the slot is past the end or the
        // camera is already there. For example, order [A,B,C] with SetSlot(0, C) gives [C,B,A].
        if (i < 0 || slot >= order.Count || i == slot) return;
        (order[slot], order[i]) = (order[i], order[slot]);
        Apply(order, Store.CameraArrangement, Store.Transition);
    }

    /// <summary>Swap the first two cameras, making the next one the MAIN.</summary>
    public void SwapMain()
    {
        List<string> order = Order();
        // With fewer than two cameras there is nothing to swap, so no save or event happens.
        if (order.Count < 2) return;
        (order[0], order[1]) = (order[1], order[0]);
        Apply(order, Store.CameraArrangement, Store.Transition);
    }

    /// <summary>Change the arrangement, keeping the slot order.</summary>
    public void SetArrangement(CameraArrangement a) => Apply(Order(), a, Store.Transition);

    /// <summary>Where the second picture sits and how large it is.</summary>
    public void SetPip(PipCorner corner, int percent)
    {
        // Corner and size are written under the store lock, so a save captures both together.
        // Apply then rebuilds the program with them.
        lock (Store) { Store.PipCorner = corner; Store.PipPercent = percent; }
        Apply(Order(), Store.CameraArrangement, Store.Transition);
    }

    /// <summary>How a take gets on air, and how long a timed transition lasts.</summary>
    public void SetTransition(TransitionKind kind, int ms)
    {
        // Only the settings change here. There is no rebuild and no transition, and the next take
        // uses the new values.
        Store.Transition = kind; Store.TransitionMs = ms;
        Store.Save(); Changed?.Invoke();
    }

    /// <summary>On, the take goes to Preview and the program button changes it. Off, the take goes straight to Program.</summary>
    public void SetPreviewFirst(bool on)
    {
        Store.PreviewFirst = on;
        // Refresh picks a Preview camera that is not the one on air, so turning the mode on starts
        // with something to take.
        Store.Save(); Refresh(); Changed?.Invoke();
    }

    // Black fades in and out over the transition time, at least half a second. Toggling mid-fade
    // starts from the level already reached, so the picture does not jump.
    private bool _black;
    /// <summary>
    /// The time the current fade is treated as having begun. Null means no fade has run yet, which
    /// counts as fully settled.
    /// </summary>
    private long? _blackSinceUs;
    public bool Black => _black;
    public void ToggleBlack()
    {
        long now = Clock.NowUs;
        // held is how far the current fade has got, from 0 to 1, and 1 when no fade has happened.
        double held = Math.Clamp(_blackSinceUs is { } s ? (double)(now - s) / FadeUs : 1, 0, 1);
        _black = !_black;
        // The start is set back so the reversed fade begins at the same level. With held at 0.3,
        // the level before the toggle is 0.7 × 255 and the start moves 0.7 of FadeUs back. After
        // the toggle h is 0.7, so the level is still 0.7 × 255.
        _blackSinceUs = now - (long)((1 - held) * FadeUs);
        Changed?.Invoke();
    }
    /// <summary>
    /// The fade lasts at least 500 ms even when cuts are set or the transition time is short. For
    /// example, a TransitionMs of 200 becomes 500,000.
    /// </summary>
    private long FadeUs => Math.Max(500, Store.TransitionMs) * 1000L;
    public int BlackLevel
    {
        get
        {
            // With _black on, the level rises from 0 to 255 across FadeUs, and with it off the
            // level falls back to 0. Before any toggle, h is 1 and _black is false, which gives 0.
            double h = _blackSinceUs is { } s ? Math.Clamp((Clock.NowUs - s) / (double)FadeUs, 0, 1) : 1;
            return (int)((_black ? h : 1 - h) * 255);
        }
    }

    /// <summary>
    /// The program picture, blended during a transition with the picture it is leaving. The outgoing
    /// picture is rendered from the shot the transition started from, while the incoming one stays
    /// live. The transition is dropped once it has run its time or the scene leaves the cameras.
    /// </summary>
    internal byte[] Picture(Compositor c)
    {
        Shot shot = Program;            // read once, so the two pictures meet in the same change
        byte[] to = Shoot(c, shot);
        // The move is read into a local once, because Apply may replace it, or this method may
        // clear it, between uses.
        Move? m = _move;
        if (m is not null)
        {
            // t is the fraction of the move that has elapsed. For example, 250,000 into a DurUs of
            // 1,000,000 gives 0.25.
            double t = (Clock.NowUs - m.StartUs) / (double)m.DurUs;
            // CompareExchange clears only this move, so a newer Move started by Apply in the
            // meantime is kept.
            if (t >= 1 || studio.Scene != Scene.Camera) Interlocked.CompareExchange(ref _move, null, m);
            else
            {
                // The outgoing picture is remade every second frame rather than on every one, which
                // halves the extra composites the transition costs; a size change remakes it at once.
                if (m.FromPic is not null && m.FromPic.Length == to.Length && ++m.Age < 2) { }
                else { m.FromPic = Shoot(c, m.From); m.Age = 0; }
                // t is below 1 here, because a value of 1 or more ended the move above.
                to = c.Transition(m.FromPic, to, t, m.Kind);
            }
        }
        return to;
    }

    /// <summary>The picture a camera set makes, at its current position.</summary>
    private byte[] Shoot(Compositor c, Shot shot) =>
        c.CamerasPicture(shot.Slots.Select(n => studio.FindCamera(n)?.Latest).ToList(), shot.Layout);

    /// <summary>
    /// One look change on its way, captured whole so the outgoing picture is rendered from the same
    /// camera set and layout it came from while the incoming one is already changed.
    /// </summary>
    private sealed record Move(Shot From, long StartUs, long DurUs, TransitionKind Kind) { public byte[]? FromPic; public int Age; }
    /// <summary>
    /// Apply writes this field and Picture reads and clears it. Volatile keeps each side seeing the
    /// other's latest reference across threads.
    /// </summary>
    private volatile Move? _move;
}
