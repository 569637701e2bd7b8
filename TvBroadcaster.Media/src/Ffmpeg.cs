/*
 * Loads FFmpeg's native libraries once and lists DirectShow capture devices through libavdevice.
 * ListDeviceIds gives each device of one media type as a description and unique id pair.
 * VideoDevices turns the video ones into distinct display names and fills the shared CameraIds
 * map. CameraInput reads that map to pick the string passed after video= when a camera is opened.
 * Both lock CameraIds, and CameraInput rebuilds the map when it is empty, so a name can be
 * resolved before any list was requested. ErrorText and Check turn negative FFmpeg return codes
 * into messages and exceptions.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace TvBroadcaster.Media;

public static unsafe class Ffmpeg
{
    /// <summary>
    /// Set only after RootPath is chosen and devices are registered; Gate makes concurrent callers
    /// initialise once.
    /// </summary>
    private static bool _ready;
    private static readonly object Gate = new();
    /// <summary>
    /// Maps each shown name to its device id; rebuilt whole by every VideoDevices call and guarded
    /// by locking on itself.
    /// </summary>
    private static readonly Dictionary<string, string> CameraIds = [];

    public static void Init()
    {
        lock (Gate)
        {
            if (_ready)
            {
                return;
            }

            // The native libraries are taken from RootPath when it holds them,
            // otherwise from an ffmpeg folder beside the program, otherwise from
            // the program's own folder.
            if (!Found(ffmpeg.RootPath))
            {
                var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
                ffmpeg.RootPath = Found(beside) ? beside : AppContext.BaseDirectory;
            }

            // Registers the capture input formats so that the dshow format looked up below can be
            // found.
            ffmpeg.avdevice_register_all();
            // Errors only.
            ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
            _ready = true;
        }
    }

    /// <summary>FFmpeg's generic error string as text, for error messages.</summary>
    public static string ErrorText(int code)
    {
        // 256 bytes on the stack; av_strerror cuts longer messages to fit this size.
        byte* buffer = stackalloc byte[256];
        ffmpeg.av_strerror(code, buffer, 256);
        return Marshal.PtrToStringAnsi((nint)buffer) ?? $"error {code}";
    }

    /// <summary>Throws if an FFmpeg call returned an error; otherwise returns it.</summary>
    public static int Check(this int ret, string what)
    {
        // Non-negative results pass through unchanged, so a call can be wrapped as
        // ffmpeg.x(...).Check("what") and its value still used.
        return ret < 0 ? throw new InvalidOperationException($"{what}: {ErrorText(ret)}") : ret;
    }

    /// <summary>
    /// Names of the video capture devices. A device listed under the same name
    /// as an earlier one is shown with " #2", " #3" and so on appended, and its
    /// device id is remembered so that it can be opened on its own.
    /// </summary>
    public static List<string> VideoDevices()
    {
        var entries = ListDeviceIds(AVMediaType.AVMEDIA_TYPE_VIDEO);
        var names = new List<string>();
        lock (CameraIds)
        {
            // Cleared first so that names of devices no longer listed stop resolving.
            CameraIds.Clear();
            foreach (var (shown, id) in entries)
            {
                var name = shown;
                var n = 2;
                // Example: two devices both described as "USB Camera" give "USB Camera" and then
                // "USB Camera #2"; a third passes this loop twice and becomes "USB Camera #3".
                while (names.Contains(name))
                {
                    name = $"{shown} #{n}";
                    n++;
                }
                names.Add(name);
                CameraIds[name] = id;
            }
        }
        return names;
    }

    /// <summary>
    /// What `-i video=` is given for a device name: the device id recorded
    /// by VideoDevices for names shared by several devices, the name itself otherwise.
    /// </summary>
    public static string CameraInput(string shown)
    {
        lock (CameraIds)
        {
            if (CameraIds.Count == 0)
            {
                // Filling the map here takes the same lock again, which Monitor allows on the same
                // thread.
                VideoDevices();
            }
            // Example: with "USB Camera" and "USB Camera #2" listed, both names return their
            // device ids; a lone "Webcam" returns "Webcam" itself.
            return CameraIds.TryGetValue(shown, out var id) && (CameraIds.ContainsKey(shown + " #2") || shown.Contains(" #")) // this is the duplicate (or stale) entry
                ? id
                : shown;
        }
    }

    /// <summary>Names of DirectShow capture devices of a given kind (video or audio).</summary>
    public static List<string> ListDevices(AVMediaType kind) =>
        ListDeviceIds(kind).Select(d => d.Name).ToList();

    /// <summary>Name and device id for each device of a given kind.</summary>
    private static List<(string Name, string Id)> ListDeviceIds(AVMediaType kind)
    {
        Init();
        var result = new List<(string, string)>();

        AVDeviceInfoList* list = null;
        // A failed listing, or no list at all, yields an empty result rather than an exception.
        if (ffmpeg.avdevice_list_input_sources(ffmpeg.av_find_input_format("dshow"), null, null, &list) < 0 || list == null)
        {
            return result;
        }

        try
        {
            for (var i = 0; i < list->nb_devices; i++)
            {
                var info = list->devices[i];
                var matches = false;
                // A device can carry several media types; one match is enough.
                for (var t = 0; t < info->nb_media_types; t++)
                {
                    if (info->media_types[t] == kind)
                    {
                        matches = true;
                    }
                }

                if (!matches)
                {
                    continue;
                }

                // Names are the human readable description; the full name is the
                // device's unique identifier, which FFmpeg needs to open two devices
                // that share a name.
                var name = Marshal.PtrToStringUTF8((nint)info->device_description) ?? "";
                // Falls back to the description when the device has no id.
                var id = Marshal.PtrToStringUTF8((nint)info->device_name) ?? name;
                result.Add((name, id));
            }
        }
        finally
        {
            // Runs after normal completion and after an exception in the loop alike.
            ffmpeg.avdevice_free_list_devices(&list);
        }

        return result;
    }

    /// <summary>`dir` holds the native libraries when it has a version-numbered avcodec library inside it.</summary>
    internal static bool Found(string? dir) =>
        !string.IsNullOrEmpty(dir) && Directory.Exists(dir) && Directory.GetFiles(dir, "avcodec-*.dll").Length > 0;
}
