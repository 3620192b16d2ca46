/*
 * Holds each mirror row's runtime state: its fixed WinForms controls, its current process, its
 * status, error details and timers. MirrorJob pairs a row with a source and destination.
 * CloudLocation pairs a provider with a path. MirrorRowStatus lists the four row states.
 */
using System;
using System.Windows.Forms;

namespace FolderMirror;

internal sealed class MirrorRowState
{
    /// <summary>
    /// The controls are fixed at construction, and every other property is mutable state assigned
    /// after the row exists.
    /// </summary>
    public MirrorRowState(TableLayoutPanel row, TextBox sourceTextBox, Button sourceButton, TextBox destinationTextBox, Button destinationButton, Button cloudButton, Label statusLabel)
    {
        Row = row;
        SourceTextBox = sourceTextBox;
        SourceButton = sourceButton;
        DestinationTextBox = destinationTextBox;
        DestinationButton = destinationButton;
        CloudButton = cloudButton;
        StatusLabel = statusLabel;
    }

    public TableLayoutPanel Row { get; }
    public TextBox SourceTextBox { get; }
    public Button SourceButton { get; }
    public TextBox DestinationTextBox { get; }
    public Button DestinationButton { get; }
    public Button CloudButton { get; }
    public Label StatusLabel { get; }

    public bool IsPrimaryRow { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? DestinationBasePath { get; set; }
    public bool UpdatingDestination { get; set; }
    public System.Diagnostics.Process? RunningProcess { get; set; }
    public string? ActiveSource { get; set; }
    public string? ActiveDestination { get; set; }
    public int MirrorNumber { get; set; }
    public MirrorRowStatus Status { get; set; }
    public bool HadRuntimeError { get; set; }
    public string? LastRuntimeError { get; set; }
    /// <summary>
    /// All three timers start as null until something assigns them.
    /// </summary>
    public System.Windows.Forms.Timer? DynamicStartTimer { get; set; }
    public System.Windows.Forms.Timer? ActivationTimer { get; set; }
    public System.Windows.Forms.Timer? SpinnerTimer { get; set; }
    public EventHandler? SpinnerTickHandler { get; set; }
    public int SpinnerFrame { get; set; }
}

/// <summary>
/// Record equality compares State by reference and the two paths by value.
/// </summary>
internal sealed record MirrorJob(MirrorRowState State, string Source, string Destination);

internal sealed record CloudLocation(string Provider, string Path);

internal enum MirrorRowStatus
{
    Idle,
    Starting,
    Active,
    Error
}
