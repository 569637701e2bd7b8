/*
 * Runs the studio as a single shared instance that owns the settings, the saved store, audio,
 * graphics, the media deck, the switcher and every camera reader. Open must run first: it starts
 * the main and extra cameras and the microphone, builds the programme compositor, creates the
 * broadcast engine and starts a thread that composes a programme frame at the output rate. The
 * engine pulls that latest frame for streaming and recording, so GoLive and the recording calls
 * depend on Open having run. The scene (camera, shared screen or media) chooses what ComposeNow
 * draws, and the types at the end are the records kept for cues, media, playlists and songs.
 */
using TvBroadcaster.App.Capture;
using TvBroadcaster.App.Graphics;
using TvBroadcaster.Core.Panel;
using TvBroadcaster.Core.Settings;
using TvBroadcaster.Media;
using TvBroadcaster.Media.Audio;
using TvBroadcaster.Media.Engine;
using TvBroadcaster.Media.Video;
namespace TvBroadcaster.App.Services;

/// <summary>What the programme shows: the switcher's cameras, the shared screen or the media deck.</summary>
public enum Scene { Camera, Screen, Media }

/// <summary>
/// The studio: camera acquisition (at most one FFmpeg reader per physical device) fanned out to
/// the compositor, the on-air compositor, the broadcast engine, and the audio engine.
/// </summary>
public sealed class Studio : IAsyncDisposable
{
    public static Studio Current { get; } = new();

    public PanelApi Api { get; }
    public AppSettings Settings { get; } = AppSettings.Load();
    public CameraSource? Camera { get; private set; }
    public AudioEngine Audio { get; } = new();
    public Compositor? Compositor { get; private set; }
    public BroadcastEngine? Engine { get; private set; }
    public StudioStore Store { get; } = StudioStore.Load();
    public GraphicsEngine Graphics { get; } = new();

    public Bible Bible { get; } = new();

    public SongBook Songs { get; }
    public LyricsDeck Lyrics { get; }
    public RunOfShow Show { get; }
    public MediaDeck Deck { get; }
    public Switcher Switcher { get; }
    public ScreenSource? Screen { get; private set; }
    public Scene Scene { get; private set; } = Scene.Camera;
    public event Action? SceneChanged;

    private string? _deckItemShown;
    private Thread? _programThread;
    private volatile bool _programRunning;
    private int _programFps;
    private byte[]? _program;
    private bool _micStarted;
    private bool _extrasStarted;
    private readonly object _composeGate = new();

    private Studio()
    {
        Api = new PanelApi("https://tv.panel.example", Settings.Token);
        Songs = new SongBook(Store);
        Lyrics = new LyricsDeck(Graphics);
        Show = new RunOfShow(Store, Graphics, Lyrics, Songs);
        if (Store.Clock) Graphics.Update(g => g with { Clock = true });
        if (Store.LogoOn && File.Exists(Store.Logo.Path)) Graphics.Update(g => g with { Logo = Store.Logo });
        // The phone key is made once from 5 random bytes, giving 10 lowercase hex characters, and
        // saved so phones that scanned it before keep working. It is then handed to PhoneCamera.
        if (string.IsNullOrEmpty(Settings.PhoneKey)) { Settings.PhoneKey = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(5)).ToLowerInvariant(); Settings.Save(); }
        PhoneCamera.Key = Settings.PhoneKey;
        Deck = new MediaDeck(Store, Audio);
        Switcher = new Switcher(this);
        // Adding, removing or switching cameras raises CamerasChanged, which keeps the switcher's
        // source list current.
        CamerasChanged += Switcher.Refresh;
        Deck.Changed += OnDeckChanged;
        Audio.DuckUnderVoice = Store.DuckUnderVoice;
        Audio.Media.Volume = Store.MediaVolume;
    }

    /// <summary>Bring up acquisition and the programme compositor for a target (no streaming).</summary>
    public void Open(MainTarget target) {
        // Any call after the first can run again safely: the camera, microphone and extras are
        // each started only once, and later calls only adjust the compositor to the new target.
        Target = target;
        Ffmpeg.Init();
        if(Camera==null) {
            // PhoneCamera is a device too.
            var devices=Ffmpeg.VideoDevices();
            var want=Settings.CameraName??"";
            // A saved camera name is kept if the device is present or is a phone slot; otherwise
            // the first listed device is used. With no devices the main camera stays null until
            // OnDevicesChanged finds one.
            var pick=devices.Contains(want)||PhoneCamera.Is(want)
                ?want:devices.FirstOrDefault();
            if(pick!=null) { Camera=new CameraSource(pick); Camera.Start(); }
        }
        if(!_micStarted) { Audio.StartCapture(Settings.MicName); _micStarted=true; }
        if(!_extrasStarted) {
            _extrasStarted=true;
            var present=Ffmpeg.VideoDevices();
            // PhoneCamera slots are always kept: the QR might be scanned later.
            foreach(var name in Store.ExtraCameras.ToList())
                if((present.Contains(name)||PhoneCamera.Is(name))&&name!=Camera?.Device) StartExtra(name);
        }
        var enc=target.Encoding;
        // The compositor is compared with the target size rounded down to even, so a 1281×721
        // target against a 1280×720 compositor is not rebuilt. The programme thread is stopped
        // before the old compositor is disposed so it cannot compose into it.
        if(Compositor==null||Compositor.Width!=(enc.Width&~1)||Compositor.Height!=(enc.Height&~1)) {
            StopProgram();
            Compositor?.Dispose();
            Compositor=new Compositor(enc.Width,enc.Height);
        }
        if(Environment.GetEnvironmentVariable("TVB_TESTCARD")!=null) {
            // Colour bars so the picture can be tested without a camera.
            var w=Compositor.Width;var h=Compositor.Height;
            // The test card is half the width and a quarter of the height of the picture, for
            // example 640×180 on 1280×720.
            Compositor.SetOverlay(99,TestCard(w/2,h/4));
        }
        Graphics.Attach(Compositor);
        Deck.SetProgramSize(Compositor.Width,Compositor.Height);
        Switcher.Refresh();
        // The broadcast sees the programme compositor's latest output.
        Engine ??= new BroadcastEngine(Audio,()=>Program??ComposeNow(Compositor));
        StartProgram(enc.Fps);
    }


    /// <summary>Cameras the operator has added beyond the main one (phones, capture cards).</summary>
    public IReadOnlyList<CameraSource> ExtraCameras { get { lock(_extras) return _extras.ToList(); } }
    public event Action? CamerasChanged;
    private readonly List<CameraSource> _extras = new();
    private void StartExtra(string name) { var c=new CameraSource(name); c.Start(); lock(_extras) _extras.Add(c); }
    public void AddCamera(string name) {
        // Duplicates are ignored whether the name is the main camera or already an extra. The
        // saved list is rebuilt from the running readers.
        if(name==Camera?.Device||ExtraCameras.Any(c=>c.Device==name)) return;
        StartExtra(name);
        lock(Store) Store.ExtraCameras=ExtraCameras.Select(c=>c.Device).ToList();
        Store.Save();
        CamerasChanged?.Invoke();
    }
    /// <summary>Pick up cameras plugged in (or switched on) after the studio opened.</summary>
    public bool OnDevicesChanged() {
        var present=Ffmpeg.VideoDevices();
        bool changed=false;
        if(Camera==null&&present.Count>0) {
            // A new main camera prefers the saved camera name, then the first device not reserved
            // as an extra, and only then the first device of all.
            var pick=present.Contains(Settings.CameraName??"")?Settings.CameraName
                :present.FirstOrDefault(d=>!Store.ExtraCameras.Contains(d))??present[0];
            Camera=new CameraSource(pick!);Camera.Start();changed=true;
        }
        foreach(var name in Store.ExtraCameras.ToList())
            if(present.Contains(name)&&!PhoneCamera.Is(name)&&name!=Camera?.Device&&!ExtraCameras.Any(c=>c.Device==name))
                { StartExtra(name);changed=true; }
        if(changed) CamerasChanged?.Invoke();
        return changed;
    }
    /// <summary>Add a phone camera slot and give it the stream if the live camera can't.</summary>
    public string AddPhoneCamera() {
        var used=ExtraCameras.Select(c=>c.Device).Append(Camera?.Device??"").ToHashSet();
        // Phone names are tried from 1 to 4. With phones 1 and 2 in use this picks 3. If all four
        // are used, n stops at 4 and the early return below hands back that existing name.
        int n=1;while(used.Contains(PhoneCamera.NameFor(n))&&n<4) n++;
        var name=PhoneCamera.NameFor(n);
        if(used.Contains(name)) return name; // already added
        // A phone takes over the main slot when there is no camera, or when the current one has an
        // error, is not a phone and has never delivered a frame. Otherwise it is added as an
        // extra.
        if(Camera==null||(Camera.Error!=null&&!Camera.IsPhone&&Camera.Latest==null)) {
            Settings.CameraName=name; Settings.Save();
            SwitchCamera(name);
        } else AddCamera(name);
        return name;
    }
    public void CloseCamera() { var c=Camera;Camera=null;c?.Dispose();CamerasChanged?.Invoke(); }
    public CameraSource? FindCamera(string name)
        => Camera?.Device==name?Camera:ExtraCameras.FirstOrDefault(c=>c.Device==name);
    public void RemoveCamera(string name) {
        CameraSource? cam;
        lock(_extras) { cam=_extras.FirstOrDefault(c=>c.Device==name); if(cam!=null) _extras.Remove(cam); }
        if(cam==null) return;
        cam.Dispose();
        lock(Store) Store.ExtraCameras=ExtraCameras.Select(c=>c.Device).ToList();
        Store.Save();
        CamerasChanged?.Invoke();
    }

    public void SetCameraArrangement(CameraArrangement a) => Switcher.SetArrangement(a);

    /// <summary>Colour bars, fully opaque.</summary>
    private static Compositor.Overlay TestCard(int w,int h) {
        byte[][] bars={ new byte[]{255,255,255},new byte[]{0,255,255},new byte[]{255,255,0},
            new byte[]{0,255,0},new byte[]{255,0,255},new byte[]{0,0,255},new byte[]{255,0,0}};
        var px=new byte[w*h*4];
        for(int y=0;y<h;y++) for(int x=0;x<w;x++) {
            // x*7/w spreads the seven bars evenly, so on a 640-pixel width each bar is about 91
            // pixels wide. Alpha is always 255.
            var c=bars[x*bars.Length/w]; int o=(y*w+x)*4;
            px[o]=c[0];px[o+1]=c[1];px[o+2]=c[2];px[o+3]=255;
        }
        return new Compositor.Overlay(px,w,h,w/2,h*2,0,0);
    }

    public void SwitchCamera(string name) {
        var old=Camera;
        var wasExtra=ExtraCameras.Any(c=>c.Device==name);
        // If the new device was an extra, its reader is removed and disposed before a new one
        // starts, keeping one reader per device. The old main camera then takes its place among
        // the extras.
        if (wasExtra) RemoveCamera(name);
        old?.Dispose();
        var cam=new CameraSource(name); cam.Start();
        Camera=cam;
        if (wasExtra&&old!=null) AddCamera(old.Device);
        else if (old!=null) lock(Store) { Store.CameraSlots=Store.CameraSlots.Select(n=>n==old.Device?name:n).ToList(); }
        CamerasChanged?.Invoke();
    }

    /// <summary>Compose the programme picture at the output frame rate on its own thread.</summary>
    private void StartProgram(int fps) {
        // A running thread is kept at the same rate and restarted at a new one.
        if(_programRunning&&fps==_programFps) return;
        StopProgram();
        _programRunning=true; _programFps=fps;
        // At 30 fps this is 33,333 µs. An fps of 0 or less is treated as 1.
        long frameUs=1_000_000/Math.Max(1,fps);
        _programThread=new Thread(() => {
            long next=TvBroadcaster.Media.Clock.NowUs;
            while(_programRunning) {
                long now=TvBroadcaster.Media.Clock.NowUs;
                // The sleep is at least 1 ms so the loop never spins while it waits for the next
                // frame time.
                if(now<next) { Thread.Sleep((int)Math.Max(1L,(next-now)/1000)); continue; }
                next+=frameUs;
                // More than half a second behind, the schedule restarts from now instead of
                // composing a burst of frames to catch up.
                if(now-next>500_000) next=now+frameUs; // fell far behind: start over from now
                var c=Compositor;
                // The volatile write publishes the finished array, so readers of Program see
                // either the previous frame or this complete one.
                if(c!=null) Volatile.Write(ref _program,ComposeNow(c));
            }
        }) { IsBackground=true, Name="programme", Priority=ThreadPriority.AboveNormal };
        _programThread.Start();
    }

    private byte[] ComposeNow(Compositor c) {
        var programCamera=Switcher.ProgramCamera;
        // The switcher's programme camera is looked up among the main and extra cameras. If it is
        // unset, the main camera is used. A name that matches no camera gives no camera frame.
        var cam=programCamera!=null?FindCamera(programCamera):Camera;
        var camFrame=cam?.Latest;
        // The programme thread and the engine's fallback can both call this method, so the gate
        // keeps them from composing at the same time.
        lock(_composeGate) {
            byte[]? picture=null;
            if(Scene==Scene.Screen&&Screen?.Latest is { } screen) picture=c.SourcePicture(camFrame,screen,Store.ScreenLayout);
            else if(Scene==Scene.Media&&Deck.Frame is { } media) picture=c.SourcePicture(camFrame,media,Store.MediaLayout);
            // Screen and media scenes fall back to the switcher's picture until their source has a
            // frame.
            picture??=Switcher.Picture(c);
            return c.Finish(picture,Switcher.BlackLevel);
        }
    }

    public MainTarget? Target { get; set; }
    public List<Channel>? SignedInChannels { get; set; }
    public void StartShare(ShareTarget target) {
        // A share already running is replaced without a scene change, so the picture does not cut
        // away in between. The new source matches the compositor size, or the target's encoding
        // when no compositor exists yet.
        StopShare(switchScene: false);
        var enc=Target?.Encoding??new Encoding();
        var src=new ScreenSource(target,enc.Fps,Compositor?.Width??enc.Width,Compositor?.Height??enc.Height);
        src.Closed+=()=>StopShare(switchScene:true);
        src.Start();
        Screen=src;
        Scene=Scene.Screen;
        SceneChanged?.Invoke();
    }

    public void StopShare(bool switchScene = true) {
        var s=Screen;
        if(s==null) return;
        Screen=null;
        s.Dispose();
        // When the share ends, the scene goes to media if the deck shows a picture, otherwise to
        // the camera. SceneChanged fires even if the scene stays the same.
        if(switchScene&&Scene==Scene.Screen) Scene=Deck.HasPicture?Scene.Media:Scene.Camera;
        SceneChanged?.Invoke();
    }

    public void SetScene(Scene s) {
        if(s==Scene.Screen&&Screen==null) return; // nothing to cut to
        if(Scene==s) return;
        Scene=s;
        SceneChanged?.Invoke();
    }

    /// <summary>A picture item showing → cut to it (presenter's cut wins). Going dark → cut back.</summary>
    private void OnDeckChanged() {
        var id=Deck.Current?.Id;
        // Only a different item with a picture forces a cut to media. Repeated changes for the
        // same item leave the operator's own cut in place.
        if(Deck.HasPicture&&id!=_deckItemShown) {
            _deckItemShown=id;
            SetScene(Scene.Media);
        } else {
            _deckItemShown=Deck.HasPicture?id:null;
            // When the picture goes away while media is on air, the scene returns to the shared
            // screen if one is open, otherwise to the camera.
            if(!Deck.HasPicture&&Scene==Scene.Media) SetScene(Screen!=null?Scene.Screen:Scene.Camera);
        }
    }



    private IEnumerable<StreamTarget> EnabledDestinations()
        => Settings.Destinations.Where(d => d.Enabled && Settings.KeyOf(d) is { Length: > 0 } && d.Url.Length > 0)
            .Select(d => new StreamTarget(d.Id, d.Name, d.Url, Settings.KeyOf(d)));

    public void SetDestinationEnabled(Destination d, bool on) {
        d.Enabled = on; Settings.Save();
        if(!IsLive||Engine is null) return;
        // Enabling a destination that lacks a key or URL falls through to RemoveTarget, so it is
        // not streamed even though it is saved as enabled.
        if(on) { var key=Settings.KeyOf(d); if(key!=null&&key.Length>0&&d.Url.Length>0) { Engine.AddTarget(new StreamTarget(d.Id,d.Name,d.Url,key)); return; } }
        Engine.RemoveTarget(d.Id);
    }

    /// <summary>
    /// The join waits up to one second for the thread to finish its current frame.
    /// </summary>
    private void StopProgram() { _programRunning=false; _programThread?.Join(1000); _programThread=null; }

    /// <summary>Encoded program frame, ready to show (updated by the programme thread).</summary>
    public byte[]? Program=>Volatile.Read(ref _program);

    public bool IsLive => Engine?.Stats.State is StreamState.Live or StreamState.Connecting or StreamState.Reconnecting;

    /// <param name="extras">When given, fan out to these servers instead of the enabled destinations.</param>
    public void GoLive(IEnumerable<StreamTarget>? extras=null)
    {
        var t = Target ?? throw new InvalidOperationException("No channel selected");
        if (string.IsNullOrWhiteSpace(t.ServerUrl) || string.IsNullOrWhiteSpace(t.StreamKey))
            throw new InvalidOperationException("This channel has no stream server or key yet. Set it up in the panel, then try again.");
        // The selected channel first.
        var all=new List<StreamTarget>{new("main",t.Name,t.ServerUrl,t.StreamKey)};
        all.AddRange(extras??EnabledDestinations());
        // Engine is set by Open, so GoLive depends on Open having run. A new broadcast clears
        // LastRecording, and an automatic recording starts without being awaited; if it fails to
        // start, the log says why.
        Engine!.Start(CurrentEncodeSettings(), all);
        LastRecording = null;
        if (Settings.RecordBroadcasts && !IsRecording)
            _=StartRecordingAsync(tiedToLive: true).ContinueWith(r => App.Log("Recording: " + r.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task EndBroadcastAsync() {
        if (Engine is null) return;
        await Engine.StopAsync();
        // Only a recording that was started with the broadcast ends with it. One started by hand
        // keeps running.
        if (_recordingTiedToLive) await StopRecordingAsync();
    }

    public bool IsRecording => Engine?.Recording == true;
    public DateTime? RecordingSince { get; private set; }
    public string? RecordingPath => Engine?.Recorder?.Path;
    public string? LastRecording { get; private set; }
    public event Action? RecordingChanged;
    private bool _recordingTiedToLive;

    public string RecordingsFolder => !string.IsNullOrWhiteSpace(Settings.RecordingsFolder)
        ? Settings.RecordingsFolder!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "TV Broadcaster");

    private string NewRecordingPath() {
        // Characters not allowed in file names become '-'. A name already taken in the same minute
        // gets " (2)", " (3)" and so on.
        var name=string.Concat((Target?.Name??"Broadcast").Select(c => Path.GetInvalidFileNameChars().Contains(c)?'-':c)).Trim();
        var stamp=$"{name} {DateTime.Now:yyyy-MM-dd HH.mm}";
        var file=Path.Combine(RecordingsFolder,stamp+".mp4");
        for(int n=2;File.Exists(file);n++) file=Path.Combine(RecordingsFolder,$"{stamp} ({n}).mp4");
        return file;
    }

    public async Task StartRecordingAsync(bool tiedToLive=false) {
        if(Engine is null || IsRecording) return;
        var path=NewRecordingPath();
        var settings=CurrentEncodeSettings();
        // Starting the recorder runs on the thread pool so the caller's thread is not blocked.
        await Task.Run(() => Engine.StartRecording(path,settings));
        _recordingTiedToLive=tiedToLive;
        RecordingSince=DateTime.Now;
        RecordingChanged?.Invoke();
    }

    public async Task<string?> StopRecordingAsync() {
        if(Engine is null || !IsRecording) return null;
        var file=await Engine.StopRecordingAsync();
        _recordingTiedToLive=false;
        RecordingSince=null;
        // A null result leaves LastRecording unchanged.
        if(file!=null) LastRecording=file;
        RecordingChanged?.Invoke();
        return file;
    }

    /// <summary>The operator's own encode quality (720p or 1080p at 25, 30 or 60 fps).</summary>
    public static Encoding ManualEncoding(AppSettings s) {
        var h=s.ManualHeight>=1080;
        var fps=s.ManualFps is 25 or 60?s.ManualFps:30;
        // Bitrates are 6500 or 4500 kbps for 1080p and 3800 or 2500 for 720p, the higher one at 60
        // fps. 25 fps shares the 30 fps rates, and any other frame rate becomes 30.
        int v=h?(fps==60?6500:4500):(fps==60?3800:2500);
        // The maximum is 1.3 times the target, for example 4500 kbps giving 5850.
        return new(h?1920:1280,h?1080:720,fps,v,v*13/10,128,2);
    }

    private EncodeSettings CurrentEncodeSettings() {
        var enc=Target?.Encoding??new Encoding();
        // Fixed output bitrate when the operator chose one.
        var fixedKbps=Settings.FixedKbps>0?Settings.FixedKbps:(int?)null;
        // The maximum rate is never allowed below the target rate. A fixed rate of zero or less
        // means none.
        return new EncodeSettings(enc.Width, enc.Height, enc.Fps, enc.VideoKbps,
            Math.Max(enc.MaxVideoKbps, enc.VideoKbps), enc.AudioKbps, enc.KeyframeSec, fixedKbps);
    }
    public async ValueTask DisposeAsync() {
        // The store is saved first. Recording then stops before the engine is disposed, and the
        // programme thread stops before the cameras and compositor it reads are released.
        Store.SaveNow();
        if (IsRecording) await StopRecordingAsync();
        Deck.Stop();
        StopShare(switchScene:true);
        if (Engine is not null) await Engine.DisposeAsync();
        StopProgram();
        Camera?.Dispose();
        foreach(var e in ExtraCameras) e.Dispose();
        Audio.Dispose();
        Compositor?.Dispose();
    }

}

public enum CueKind { LowerThird, Verse, Song, Ticker }

public sealed class Cue
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public CueKind Kind { get; set; }
    public string Title { get; set; } = "";
    public LowerThird? LowerThird { get; set; }
    public Verse? Verse { get; set; }
    public TextPlacement? Placement { get; set; }
    public string? SongId { get; set; }              // lyrics
    public Ticker? Ticker { get; set; }
    /// <summary>
    /// Any kind other than the three named ones is labelled as scrolling text.
    /// </summary>
    public string KindLabel => Kind switch { CueKind.LowerThird => "LOWER THIRD",
        CueKind.Verse => "BIBLE VERSE", CueKind.Song => "LYRICS", _ => "SCROLLING TEXT" };
}

// ---------- Media deck ----------

public sealed class MediaItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MediaKind Kind { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public double Seconds { get; set; }
}

public sealed class Playlist
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Default playlist";
    public List<MediaItem> Items { get; set; } = new();
}

public sealed class CustomSong
{
    /// <summary>
    /// Custom song ids are "my-" followed by the first 10 hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = "my-" + Guid.NewGuid().ToString("N")[..10];
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
