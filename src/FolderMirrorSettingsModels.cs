/*
 * Settings model: a list of source and destination folder pairs, a language code defaulting to
 * "EN" as the localization does, and two startup flags.
 */
using System;
using System.Collections.Generic;

namespace FolderMirror;

internal sealed class AppSettings
{
    public List<MirrorPairSetting> Mirrors { get; set; } = new();

    public string LanguageCode { get; set; } = "EN";

    public bool StartWithWindows { get; set; }

    public bool AutoStartMirroring { get; set; }
}

internal sealed class MirrorPairSetting
{
    public string? Source { get; set; }

    public string? Destination { get; set; }

    public DateTime CreatedUtc { get; set; }
}
