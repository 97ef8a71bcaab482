/*
 * Positions floating tool windows. Attach registers each window once in a static set; it then
 * restores saved bounds, either at once or when the native window is created, and saves them on
 * Closing into settingsService.Settings.WindowPositions under a key. Bounds are kept in WPF
 * device-independent units together with the DPI scale. They are multiplied by that scale to
 * compare them with Windows Forms screen working areas, which use physical pixels. Whenever saved
 * or current bounds are off-screen or sit on a different monitor from the owner, the window is
 * centered on the owner's monitor.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace UOAMClient.Services
{
    /// <summary>
    /// Persists and restores the position/size of floating tool windows,
    /// and keeps them on the same monitor as their owner when they are shown.
    /// </summary>
    public static class WindowPositionPersistence
    {
        /// <summary>
        /// Holds the window references until each window's Closed event removes them.
        /// </summary>
        private static readonly HashSet<Window> AttachedWindows = new();

        /// <summary>
        /// Wires up save-on-close and restore-on-show for a window.
        /// </summary>
        /// <param name="window">The window to persist.</param>
        /// <param name="settingsService">Settings service used to read/write the position map.</param>
        /// <param name="key">Unique key for this window (defaults to the window type name).</param>
        public static void Attach(Window window, SettingsService settingsService, string? key = null)
        {
            // The default key is the type name, so two windows of the same type without explicit
            // keys share one saved position.
            key ??= window.GetType().Name;

            // A second Attach for the same window returns here, so the handlers are never added
            // twice.
            if (!AttachedWindows.Add(window))
            {
                return;
            }

            window.Closed += (_, _) =>
            {
                AttachedWindows.Remove(window);
            };

            // An already initialized window is restored now; otherwise Restore waits for
            // SourceInitialized, when the native window exists.
            if (window.IsInitialized)
            {
                Restore(window, settingsService, key);
            }
            else
            {
                window.SourceInitialized += (_, _) => Restore(window, settingsService, key);
            }

            // Save runs on every Closing event, even one that another handler later cancels.
            window.Closing += (_, _) => Save(window, settingsService, key);
        }

        /// <summary>
        /// Ensures a window's current bounds land on the same monitor as its owner.
        /// Call this before showing a window. If the bounds are off every monitor or
        /// on the wrong one, the window is centered on the owner's monitor instead.
        /// </summary>
        public static void EnsureOnOwnerMonitor(Window window)
        {
            // Needs a loaded window so that ActualWidth and the DPI reflect the real window.
            if (window.Owner == null || !window.IsLoaded)
            {
                return;
            }

            try
            {
                var dpi = VisualTreeHelper.GetDpi(window);
                double w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
                // A window without a usable size is left where it is.
                if (w <= 0 || h <= 0)
                {
                    return;
                }

                var bounds = new Rect(window.Left, window.Top, w, h);
                // The window is moved if it has less than 50x50 physical pixels on any working
                // area, or if its centre lies on a different monitor from the owner.
                if (!IsVisibleOnAnyMonitor(bounds, dpi) || !IsOnSameMonitorAs(window.Owner, bounds, dpi))
                {
                    Console.WriteLine($"Repositioning {window.GetType().Name} onto owner monitor before show");
                    CenterOnOwnerMonitor(window);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error ensuring window on owner monitor: {ex.Message}");
            }
        }

        private static void Restore(Window window, SettingsService settingsService, string key)
        {
            try
            {
                // With no saved entry, or a NaN Left or Top, there is no position to restore, so
                // the window is centered instead.
                if (!settingsService.Settings.WindowPositions.TryGetValue(key, out var state)
                    || double.IsNaN(state.Left) || double.IsNaN(state.Top))
                {
                    CenterOnOwnerMonitor(window);
                    return;
                }

                // Prefers the owner's DPI, then the window's own, then the saved scale, then 1.0.
                var referenceDpi = GetReferenceDpi(window, state);
                // A saved width or height of 0 or less falls back to the window's current size for
                // the visibility check, and the current size is then kept.
                double w = state.Width > 0 ? state.Width : window.Width;
                double h = state.Height > 0 ? state.Height : window.Height;
                var bounds = new Rect(state.Left, state.Top, w, h);

                // An ownerless window only has to be visible; the same-monitor test needs an
                // owner.
                if (!IsVisibleOnAnyMonitor(bounds, referenceDpi) || (window.Owner != null && !IsOnSameMonitorAs(window.Owner, bounds, referenceDpi)))
                {
                    Console.WriteLine($"Saved position for {key} is off-screen or on wrong monitor, centering on owner");
                    CenterOnOwnerMonitor(window);
                    return;
                }

                // Manual startup location stops WPF from replacing the restored Left and Top when
                // the window is shown.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = state.Left;
                window.Top = state.Top;

                if (state.Width > 0)
                {
                    window.Width = state.Width;
                }

                if (state.Height > 0)
                {
                    window.Height = state.Height;
                }

                Console.WriteLine($"Restored window position for {key}: {state.Left}, {state.Top}, {state.Width}x{state.Height}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error restoring window position for {key}: {ex.Message}");
                CenterOnOwnerMonitor(window);
            }
        }

        private static void Save(Window window, SettingsService settingsService, string key)
        {
            try
            {
                // A minimized window's bounds are not saved, and the previous entry stays as it
                // was.
                if (window.WindowState == WindowState.Minimized)
                {
                    return;
                }

                // An unloaded window falls back to the reference DPI, with no saved state to draw
                // on.
                var dpi = window.IsLoaded ? VisualTreeHelper.GetDpi(window) : GetReferenceDpi(window, null);
                var settings = settingsService.Settings;

                // Reuses the existing entry and updates it in place, creating one only for a new
                // key.
                if (!settings.WindowPositions.TryGetValue(key, out var state))
                {
                    state = new PersistedWindowState();
                    settings.WindowPositions[key] = state;
                }

                state.Left = window.Left;
                state.Top = window.Top;
                state.Width = window.Width;
                state.Height = window.Height;
                state.DpiScaleX = dpi.DpiScaleX;
                state.DpiScaleY = dpi.DpiScaleY;

                // Writes all settings to disk each time a window closes.
                settingsService.SaveSettings();
                Console.WriteLine($"Saved window position for {key}: {state.Left}, {state.Top}, {state.Width}x{state.Height}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving window position for {key}: {ex.Message}");
            }
        }

        private static void CenterOnOwnerMonitor(Window window)
        {
            if (window.Owner == null)
            {
                return;
            }

            // Without an owner or a resolvable owner screen, the window's position is left
            // unchanged.
            var screen = GetScreenForWindow(window.Owner);
            if (screen == null)
            {
                return;
            }

            var ownerDpi = VisualTreeHelper.GetDpi(window.Owner);
            // Prefers the set Width and Height over the actual ones, and falls back to 400x300
            // when neither is positive.
            double w = window.Width > 0 ? window.Width : (window.ActualWidth > 0 ? window.ActualWidth : 400);
            double h = window.Height > 0 ? window.Height : (window.ActualHeight > 0 ? window.ActualHeight : 300);

            // screen.WorkingArea is in physical pixels; convert to WPF DIPs
            var work = screen.WorkingArea;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // For example, a work area at Left 1920 with Width 2560 and a scale of 1.5: a width of
            // 800 DIPs is 1200 px, (2560 - 1200) / 2 = 680, and (1920 + 680) / 1.5 gives Left
            // 1733.33 DIPs.
            window.Left = (work.Left + (work.Width - (w * ownerDpi.DpiScaleX)) / 2.0) / ownerDpi.DpiScaleX;
            window.Top = (work.Top + (work.Height - (h * ownerDpi.DpiScaleY)) / 2.0) / ownerDpi.DpiScaleY;
            Console.WriteLine($"Centered {window.GetType().Name} on owner monitor ({screen.DeviceName})");
        }

        private static System.Windows.Forms.Screen? GetScreenForWindow(Window window)
        {
            var helper = new WindowInteropHelper(window);
            // Once a native handle exists, the monitor comes straight from it.
            if (helper.Handle != IntPtr.Zero)
            {
                return System.Windows.Forms.Screen.FromHandle(helper.Handle);
            }

            // Window has no HWND yet; approximate using its bounds
            if (!window.IsLoaded)
            {
                // An unloaded window with no position yields null, which IsOnSameMonitorAs treats
                // as being on the same monitor.
                if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
                {
                    return null;
                }
            }

            // Convert stored DIP coordinates back to physical pixels using the relevant DPI
            var dpi = window.IsLoaded ? VisualTreeHelper.GetDpi(window) : new DpiScale(1.0, 1.0);
            double w = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            // A zero or negative size becomes 1, so the sample point stays at about Left and Top.
            if (w <= 0) w = 1;
            if (h <= 0) h = 1;

            var point = new System.Drawing.Point(
                (int)((window.Left + (w / 2.0)) * dpi.DpiScaleX),
                (int)((window.Top + (h / 2.0)) * dpi.DpiScaleY));
            return System.Windows.Forms.Screen.FromPoint(point);
        }

        private static bool IsOnSameMonitorAs(Window referenceWindow, Rect boundsInDips, DpiScale boundsDpi)
        {
            var referenceScreen = GetScreenForWindow(referenceWindow);
            if (referenceScreen == null)
            {
                return true;
            }

            // Only the centre of the bounds decides their monitor, so a window spread across two
            // screens counts as being on the one that holds its centre.
            var point = new System.Drawing.Point(
                (int)((boundsInDips.X + (boundsInDips.Width / 2.0)) * boundsDpi.DpiScaleX),
                (int)((boundsInDips.Y + (boundsInDips.Height / 2.0)) * boundsDpi.DpiScaleY));
            var boundsScreen = System.Windows.Forms.Screen.FromPoint(point);

            // Monitors are compared by device name.
            return referenceScreen.DeviceName == boundsScreen.DeviceName;
        }

        private static DpiScale GetReferenceDpi(Window window, PersistedWindowState? savedState)
        {
            if (window.Owner != null)
            {
                return VisualTreeHelper.GetDpi(window.Owner);
            }

            if (window.IsLoaded)
            {
                return VisualTreeHelper.GetDpi(window);
            }

            if (savedState != null && savedState.DpiScaleX > 0 && savedState.DpiScaleY > 0)
            {
                return new DpiScale(savedState.DpiScaleX, savedState.DpiScaleY);
            }

            return new DpiScale(1.0, 1.0);
        }

        private static bool IsVisibleOnAnyMonitor(Rect boundsInDips, DpiScale dpi)
        {
            // Scales the origin and the size by the DPI to get physical pixels, the units of
            // WorkingArea.
            var physical = new Rect(
                boundsInDips.X * dpi.DpiScaleX,
                boundsInDips.Y * dpi.DpiScaleY,
                boundsInDips.Width * dpi.DpiScaleX,
                boundsInDips.Height * dpi.DpiScaleY);

            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var area = new Rect(
                    screen.WorkingArea.Left,
                    screen.WorkingArea.Top,
                    screen.WorkingArea.Width,
                    screen.WorkingArea.Height);

                if (!area.IntersectsWith(physical))
                {
                    continue;
                }

                var intersection = Rect.Intersect(area, physical);
                // A screen counts only if the overlap is at least 50x50 physical pixels; for
                // example, a window that overlaps a screen by 40 pixels horizontally is not
                // visible there.
                if (intersection.Width >= 50 && intersection.Height >= 50)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
