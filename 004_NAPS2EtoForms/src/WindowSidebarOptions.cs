namespace NAPS2.EtoForms;

/// <summary>
/// The set of options that can be configured for a specific sidebar within a window.
/// </summary>
public record WindowSidebarOptions
{
    /// <summary>
    /// The width of the sidebar.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// The minimum width of the sidebar.
    /// </summary>
    public int? MinWidth { get; init; }

    /// <summary>
    /// The maximum width of the sidebar.
    /// </summary>
    public int? MaxWidth { get; init; }

    /// <summary>
    /// The minimum width of the content area being restricted by the sidebar. Used to automatically constrain
    /// the sidebar width if it would restrict the content area to less than this width.
    /// </summary>
    public int? MinContentWidth { get; init; }

    /// <summary>
    /// Whether the sidebar can be hidden by the user.
    /// </summary>
    public bool CanHide { get; init; }

    /// <summary>
    /// Whether the sidebar is initially visible.
    /// </summary>
    public bool Visible { get; init; } = true;

    /// <summary>
    /// Whether the sidebar's content area goes below the title bar, or only under the rest of the window.
    /// Only applicable for the right sidebar.
    /// </summary>
    public bool ContentUnderTitleBar { get; init; }

    /// <summary>
    /// Called when the sidebar width changes.
    /// </summary>
    public Action<int>? WidthChanged { get; init; }

    /// <summary>
    /// Called when the sidebar visibility changes.
    /// </summary>
    public Action<bool>? VisibleChanged { get; init; }
}
