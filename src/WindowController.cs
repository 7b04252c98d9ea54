/*
 * The input lock that the settings window takes while the mouse is over it.
 */
namespace SlowMoImpacts
{
    internal static class WindowController
    {
        /// <summary>
        /// Every control but the camera, so typing in the window's fields and clicking its buttons
        /// do not also drive the craft, while the view can still be turned.
        /// </summary>
        internal const ControlTypes LockMask = ControlTypes.ALLBUTCAMERAS;
    }
}
