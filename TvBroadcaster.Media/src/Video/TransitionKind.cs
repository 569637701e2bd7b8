/*
 * Two plain enumerations: the effect used when switching scenes, and whether loaded local media is
 * video, audio or a still picture.
 */

namespace TvBroadcaster.Media.Video;

/// <summary>A scene transition effect.</summary>
public enum TransitionKind
{
    Cut,          // instant switch
    Mix,          // cross-dissolve
    Dip,          // fade through black
    Wipe          // wipe
}

/// <summary>Kind of local media loaded into the broadcast.</summary>
public enum MediaKind { Video, Audio, Picture }
