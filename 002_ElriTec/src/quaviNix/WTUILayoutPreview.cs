using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// Backend-agnostic metadata describing one previewable window: its id,
    /// display name, interactive state names and optional context window.
    /// </summary>
    public sealed class WTUILayoutWindowInfo
    {
        public string id;
        public string displayName;
        public string[] states;
        public string contextWindowId;
    }

    /// <summary>
    /// Builds and updates a layout preview for a finite set of windows.
    /// </summary>
    public abstract class WTUILayoutPreviewSource
    {
        /// <summary>
        /// Each window id here is what Show and Apply expect as windowId.
        /// </summary>
        public abstract WTUILayoutWindowInfo[] Windows { get; }

        /// <param name="host">Root of the preview scene</param>
        public abstract void Build(GameObject host);

        /// <param name="showContext">Whether the window's context window is shown as well.</param>
        public abstract void Show(string windowId, string state, bool showContext);
        /// <summary>
        /// State should be one of the names listed in that window's states.
        /// </summary>
        public abstract void Apply(WTUILayout layout, string windowId, string state);
        public abstract void RefreshPresentation();
        /// <summary>
        /// Empty by default, so sources with nothing to tear down need not override it.
        /// </summary>
        public virtual void Hide() { }
    }
}
