using System;
using System.Windows;

namespace UOAMClient.Services
{
    /// <summary>
    /// Coordinate transformation between Ultima Online world coordinates and screen coordinates.
    /// Supports both standard 2D view and tilted isometric-like view.
    /// </summary>
    public static class CoordinateConverter
    {
        /// <summary>
        /// Convert world coordinates to screen coordinates.
        /// </summary>
        public static Point WorldToScreen(Point worldPos, Point mapCenter, double zoom, bool isTilted,
            double canvasWidth, double canvasHeight)
        {
            // Offset from map center
            double dx = worldPos.X - mapCenter.X;
            double dy = worldPos.Y - mapCenter.Y;

            double screenX, screenY;

            if (isTilted)
            {
                // Tilted view: makes terrain look like isometric
                screenX = (dx - dy) / 2.0;
                // Each world step along X moves half a unit right and half down; along Y, half
                // left and half down. Example: dx=10, dy=4 gives (3, 7) before zoom; at zoom 2 on
                // an 800x600 canvas that is pixel (406, 314).
                screenY = (dx + dy) / 2.0;

                // Apply zoom and center
                // Round to integers to prevent sub-pixel blurring (border artifacts)
                double x = Math.Round(screenX * zoom + canvasWidth / 2);
                double y = Math.Round(screenY * zoom + canvasHeight / 2);
                return new Point(x, y);
            }
            else
            {
                // Standard view: world axes map directly to screen axes

                double x = Math.Round(dx * zoom + canvasWidth / 2);
                double y = Math.Round(dy * zoom + canvasHeight / 2);

                return new Point(x, y);
            }
        }

        /// <summary>
        /// Convert screen coordinates to world coordinates.
        /// </summary>
        public static Point ScreenToWorld(Point screenPos, Point mapCenter, double zoom, bool isTilted,
            double canvasWidth, double canvasHeight)
        {
            // Remove center and zoom
            double x = (screenPos.X - canvasWidth / 2) / zoom;
            double y = (screenPos.Y - canvasHeight / 2) / zoom;

            if (isTilted)
            {
                // Inverse of tilted projection
                double worldX = mapCenter.X + (x + y);
                // This is the exact inverse of the tilted step: dx = sx + sy, dy = sy - sx. Pixel
                // (406, 314) from above gives back dx=10, dy=4. Nothing is rounded here, so a
                // round trip through WorldToScreen can drift by up to half a pixel divided by
                // zoom.
                double worldY = mapCenter.Y + (y - x);
                return new Point(worldX, worldY);
            }
            else
            {
                // Inverse of standard projection
                double worldX = mapCenter.X + x;
                double worldY = mapCenter.Y + y;
                return new Point(worldX, worldY);
            }
        }

        /// <summary>
        /// Convert screen pixel delta to world coordinate delta.
        /// Used for zoom anchoring.
        /// </summary>
        public static Vector ScreenDeltaToWorldDelta(double deltaX, double deltaY, double zoom, bool isTilted)
        {
            // Zero and negative zoom are both raised to this floor, so a negative zoom loses its
            // sign here.
            if (zoom < 0.0001) zoom = 0.0001; // Prevent division by zero

            if (!isTilted)
            {
                double wx = deltaX / zoom;
                double wy = deltaY / zoom;
                return new Vector(wx, wy);
            }
            else
            {
                // Tilted: ScreenX = (Wx - Wy) / 2
                //         ScreenY = (Wx + Wy) / 2
                //
                // So (deltaX + deltaY) = Zoom * dWx
                // and (deltaY - deltaX) = Zoom * dWy.

                double wx = (deltaX + deltaY) / zoom;
                // Example: deltaX=6, deltaY=14 at zoom 2 gives a world delta of (10, 4).
                double wy = (deltaY - deltaX) / zoom;
                return new Vector(wx, wy);
            }
        }

        /// <summary>
        /// Get world coordinates for mouse position.
        /// </summary>
        public static Point GetMouseWorldCoordinates(Point mousePos, Point mapCenter, double zoom,
            bool isTilted, double canvasWidth, double canvasHeight)
        {
            return ScreenToWorld(mousePos, mapCenter, zoom, isTilted, canvasWidth, canvasHeight);
        }
    }
}
