/*
 * Shows a drawing document's tile layers above a map, and turns pointer input into brush strokes,
 * flood fills and the placement of a bitmap that can be moved, scaled and rotated before it is
 * stamped. The host sets the view through UpdateView and forwards pointer events through
 * PointerDown, PointerMove and PointerUp, because the element takes no hit tests itself. Every
 * edit goes to the DrawingService given to Initialize, and the service's DocumentChanged event
 * triggers a redraw. A placement lives only in this control until ApplyPlacement hands it to the
 * service or CancelPlacement drops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UOAMClient.Models;
using UOAMClient.Services;

namespace UOAMClient.Controls;

public sealed class DrawingOverlay : FrameworkElement
{
    private DrawingService? _service;
    private Point _mapCenter;
    private double _zoom = 1;
    private bool _tilted;
    private Point? _cursorWorld;
    private bool _strokeActive;
    private PlacementDragMode _placementDrag = PlacementDragMode.None;
    private Point _placementDragStartWorld;
    /// <summary>
    /// These _start* values snapshot the placement when a drag begins, so each move is computed
    /// from the total offset since the press rather than added up step by step.
    /// </summary>
    private double _startCenterX;
    private double _startCenterY;
    private double _startWidth;
    private double _startHeight;
    private double _startAngle;

    public DrawingTool Tool { get; set; } = DrawingTool.Brush;
    public int BrushSize { get; set; } = 6;
    public System.Windows.Media.Color DrawingColor { get; set; } = Colors.Red;
    public DrawingPlacement? Placement { get; private set; }
    public bool IsDrawingEnabled { get; set; }
    public bool HasPlacement => Placement != null;

    public event EventHandler? PlacementChanged;
    public event EventHandler? PlacementCompleted;
    public event EventHandler? PlacementCancelled;

    public DrawingOverlay()
    {
        // Input reaches this element only through the public pointer methods, so its own hit
        // testing is turned off. Nearest-neighbor scaling keeps tile pixels sharp when zoomed in.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
    }

    public void Initialize(DrawingService service)
    {
        // Unsubscribing first keeps a replaced service from still triggering redraws, and keeps a
        // repeated call with the same service from adding a second handler.
        if (_service != null) _service.DocumentChanged -= Service_DocumentChanged;
        _service = service;
        _service.DocumentChanged += Service_DocumentChanged;
        InvalidateVisual();
    }

    public void UpdateView(Point center, double zoom, bool tilted)
    {
        _mapCenter = center;
        // The lower bound keeps 1 / _zoom in the cursor pen, and the world-to-screen matrix,
        // finite.
        _zoom = Math.Max(0.0001, zoom);
        _tilted = tilted;
        InvalidateVisual();
    }

    public void SetCursor(Point? world)
    {
        _cursorWorld = world;
        InvalidateVisual();
    }

    public void BeginPlacement(BitmapSource bitmap, Point center, double width, double height)
    {
        // Width and height are clamped to at least 1, and the tool switches to Image.
        Placement = new DrawingPlacement
        {
            Bitmap = bitmap,
            CenterX = center.X,
            CenterY = center.Y,
            Width = Math.Max(1, width),
            Height = Math.Max(1, height)
        };
        Tool = DrawingTool.Image;
        PlacementChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void UpdatePlacement(double width, double height, double angle)
    {
        if (Placement == null) return;
        Placement.Width = Math.Max(1, width);
        Placement.Height = Math.Max(1, height);
        Placement.Angle = NormalizeAngle(angle);
        PlacementChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void ApplyPlacement()
    {
        if (Placement == null || _service == null) return;
        var current = Placement;
        // Placement is cleared before the stamp and the event, so PlacementCompleted handlers
        // already see HasPlacement as false.
        Placement = null;
        _service.StampBitmap(current.Bitmap, current.CenterX, current.CenterY, current.Width, current.Height, current.Angle);
        PlacementCompleted?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void CancelPlacement()
    {
        if (Placement == null) return;
        Placement = null;
        _placementDrag = PlacementDragMode.None;
        PlacementCancelled?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public bool PointerDown(Point screenPoint, ModifierKeys modifiers)
    {
        if (!IsDrawingEnabled || _service == null) return false;
        var world = ScreenToWorld(screenPoint);
        // While a placement exists, the press only starts a drag of a handle or of the body; a
        // press that misses both returns false.
        if (Placement != null)
            return BeginPlacementDrag(screenPoint, HitTestPlacement(screenPoint));

        if (Tool is DrawingTool.Brush or DrawingTool.Eraser)
        {
            // World coordinates are rounded to whole pixels for the service.
            _service.BeginStroke((int)Math.Round(world.X), (int)Math.Round(world.Y), BrushSize, DrawingColor, Tool == DrawingTool.Eraser);
            _strokeActive = true;
            InvalidateVisual();
            return true;
        }

        // Fill returns true without changing anything here; the fill itself runs through
        // FillAtAsync.
        return Tool == DrawingTool.Fill;
    }

    public bool BeginPlacementMove(Point screenPoint) => BeginPlacementDrag(screenPoint, PlacementDragMode.Move);

    private bool BeginPlacementDrag(Point screenPoint, PlacementDragMode mode)
    {
        if (!IsDrawingEnabled || Placement == null || mode == PlacementDragMode.None) return false;
        _placementDrag = mode;
        _placementDragStartWorld = ScreenToWorld(screenPoint);
        _startCenterX = Placement.CenterX;
        _startCenterY = Placement.CenterY;
        _startWidth = Placement.Width;
        _startHeight = Placement.Height;
        _startAngle = Placement.Angle;
        return true;
    }

    public void PointerMove(Point screenPoint, ModifierKeys modifiers)
    {
        var world = ScreenToWorld(screenPoint);
        SetCursor(world);
        if (_strokeActive && _service != null)
        {
            _service.ContinueStroke((int)Math.Round(world.X), (int)Math.Round(world.Y));
            InvalidateVisual();
            return;
        }
        // A running stroke returns early above, so a stroke and a placement drag never update in
        // the same move.
        if (Placement == null || _placementDrag == PlacementDragMode.None) return;

        var dx = world.X - _placementDragStartWorld.X;
        var dy = world.Y - _placementDragStartWorld.Y;
        switch (_placementDrag)
        {
            case PlacementDragMode.Move:
                Placement.CenterX = _startCenterX + dx;
                Placement.CenterY = _startCenterY + dy;
                break;
            case PlacementDragMode.Scale:
                // The center stays fixed while the corner handle moves, so the pointer offset is
                // doubled to get the new full size.
                var width = Math.Max(1, _startWidth + dx * 2);
                var height = Math.Max(1, _startHeight + dy * 2);
                // Without Shift, the aspect ratio is kept by using the larger of the two ratios.
                // Example: start 100x50 and dx = 10, dy = 0 give 120x50, ratios 1.2 and 1.0, so
                // the result is 120x60.
                if (!modifiers.HasFlag(ModifierKeys.Shift))
                {
                    var scale = Math.Max(width / _startWidth, height / _startHeight);
                    width = _startWidth * scale;
                    height = _startHeight * scale;
                }
                Placement.Width = width;
                Placement.Height = height;
                break;
            case PlacementDragMode.Rotate:
                // Both angles are measured around the center at drag start; their difference in
                // radians is turned into degrees and added to the start angle. Example: starting
                // straight right of center and now straight below it adds 90.
                var startAngle = Math.Atan2(_placementDragStartWorld.Y - _startCenterY, _placementDragStartWorld.X - _startCenterX);
                var currentAngle = Math.Atan2(world.Y - _startCenterY, world.X - _startCenterX);
                Placement.Angle = NormalizeAngle(_startAngle + (currentAngle - startAngle) * 180 / Math.PI);
                break;
        }
        PlacementChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void PointerUp()
    {
        if (_strokeActive && _service != null)
        {
            _service.EndStroke();
            _strokeActive = false;
        }
        _placementDrag = PlacementDragMode.None;
    }

    public void CancelActiveOperation()
    {
        // A running stroke wins; only when no stroke is active is a pending placement cancelled.
        if (_strokeActive && _service != null)
        {
            _service.CancelStroke();
            _strokeActive = false;
        }
        else
        {
            CancelPlacement();
        }
    }

    public async Task<bool> FillAtAsync(Point screenPoint, Func<Task<bool>> confirmLargeFill, CancellationToken token = default)
    {
        if (_service == null) return false;
        var world = ScreenToWorld(screenPoint);
        var x = (int)Math.Round(world.X);
        var y = (int)Math.Round(world.Y);
        var plan = await _service.AnalyzeFillAsync(x, y, token);
        // The first analysis may stop at a size limit; only after the caller confirms is the full
        // analysis run. A refusal returns false and applies nothing.
        if (plan.ExceedsConfirmationThreshold)
        {
            if (!await confirmLargeFill()) return false;
            plan = await _service.AnalyzeFullFillAsync(x, y, token);
        }
        _service.ApplyFill(plan, DrawingColor);
        // The result reports whether any pixel was in the fill plan.
        return plan.Points.Count > 0;
    }

    public Point ScreenToWorld(Point point) =>
        CoordinateConverter.ScreenToWorld(point, _mapCenter, _zoom, _tilted, ActualWidth, ActualHeight);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Nothing is drawn before Initialize or while the element has no size.
        if (_service == null || ActualWidth <= 0 || ActualHeight <= 0) return;

        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        var worldToScreen = CreateWorldToScreenMatrix();
        // All four screen corners are mapped because in tilted view the visible area is a rotated
        // shape in world space.
        var world = new[]
        {
            ScreenToWorld(new Point(0, 0)),
            ScreenToWorld(new Point(ActualWidth, 0)),
            ScreenToWorld(new Point(0, ActualHeight)),
            ScreenToWorld(new Point(ActualWidth, ActualHeight))
        };
        // Tile indices are padded by one tile on each side; the lower bounds are clamped to zero.
        var minX = Math.Max(0, (int)Math.Floor(world.Min(point => point.X) / DrawingTile.Size) - 1);
        var maxX = (int)Math.Ceiling(world.Max(point => point.X) / DrawingTile.Size) + 1;
        var minY = Math.Max(0, (int)Math.Floor(world.Min(point => point.Y) / DrawingTile.Size) - 1);
        var maxY = (int)Math.Ceiling(world.Max(point => point.Y) / DrawingTile.Size) + 1;

        drawingContext.PushTransform(new MatrixTransform(worldToScreen));
        foreach (var layer in _service.Document.Layers.Where(layer => layer.IsVisible))
        {
            foreach (var (key, tile) in layer.Tiles)
            {
                if (key.X < minX || key.X > maxX || key.Y < minY || key.Y > maxY || tile.IsEmpty()) continue;
                // A frozen bitmap is built from each visible, non-empty tile's pixels on every
                // render.
                var bitmap = BitmapSource.Create(DrawingTile.Size, DrawingTile.Size, 96, 96, PixelFormats.Bgra32, null, tile.Pixels, DrawingTile.Size * DrawingTile.BytesPerPixel);
                bitmap.Freeze();
                drawingContext.DrawImage(bitmap, new Rect(key.X * DrawingTile.Size, key.Y * DrawingTile.Size, DrawingTile.Size, DrawingTile.Size));
            }
        }

        if (Placement != null) DrawPlacement(drawingContext, Placement);

        if (IsDrawingEnabled && _cursorWorld.HasValue && Placement == null && Tool is DrawingTool.Brush or DrawingTool.Eraser)
        {
            // A pen width of 1 / _zoom world units is about one screen pixel, with a floor of 0.5
            // world units.
            var cursorPen = new Pen(Tool == DrawingTool.Eraser ? Brushes.White : new SolidColorBrush(DrawingColor), Math.Max(0.5, 1d / _zoom));
            cursorPen.Freeze();
            drawingContext.DrawEllipse(null, cursorPen, _cursorWorld.Value, BrushSize / 2d, BrushSize / 2d);
        }

        // This Pop removes only the world transform, so the handles below are drawn in screen
        // pixels at a fixed size; the final Pop removes the clip.
        drawingContext.Pop();

        if (Placement != null)
            DrawPlacementHandles(drawingContext, Placement, worldToScreen);

        drawingContext.Pop();
    }

    private void DrawPlacement(DrawingContext context, DrawingPlacement placement)
    {
        // RotateTransform turns the image around its center by Angle degrees, the same turn that
        // RotatePoint applies.
        context.PushTransform(new RotateTransform(placement.Angle, placement.CenterX, placement.CenterY));
        context.DrawImage(placement.Bitmap, new Rect(
            placement.CenterX - placement.Width / 2d,
            placement.CenterY - placement.Height / 2d,
            placement.Width,
            placement.Height));
        context.Pop();
    }

    private void DrawPlacementHandles(DrawingContext context, DrawingPlacement placement, Matrix matrix)
    {
        // Points are rotated in world space and then mapped to the screen. The line runs from the
        // top-left to the bottom-right corner, where the square scale handle sits.
        var center = matrix.Transform(new Point(placement.CenterX, placement.CenterY));
        var topLeft = matrix.Transform(RotatePoint(new Point(
            placement.CenterX - placement.Width / 2d,
            placement.CenterY - placement.Height / 2d), placement));
        var corner = matrix.Transform(RotatePoint(new Point(
            placement.CenterX + placement.Width / 2d,
            placement.CenterY + placement.Height / 2d), placement));
        var top = matrix.Transform(RotatePoint(new Point(
            placement.CenterX,
            placement.CenterY - placement.Height / 2d), placement));
        var direction = top - center;
        // The guard skips normalizing a zero vector. The rotate handle sits 24 screen pixels past
        // the top edge's midpoint, pointing away from the center; HitTestPlacement uses the same
        // geometry.
        if (direction.Length > 0) direction.Normalize();
        var rotate = top + direction * 24;
        var pen = new Pen(Brushes.Gold, 1.5);
        context.DrawLine(pen, topLeft, corner);
        context.DrawRectangle(Brushes.Black, pen, new Rect(corner.X - 6, corner.Y - 6, 12, 12));
        context.DrawLine(pen, top, rotate);
        context.DrawEllipse(Brushes.Black, pen, rotate, 6, 6);
    }

    private PlacementDragMode HitTestPlacement(Point screen)
    {
        if (Placement == null) return PlacementDragMode.None;
        var matrix = CreateWorldToScreenMatrix();
        var center = matrix.Transform(new Point(Placement.CenterX, Placement.CenterY));
        var corner = matrix.Transform(RotatePoint(new Point(
            Placement.CenterX + Placement.Width / 2d,
            Placement.CenterY + Placement.Height / 2d), Placement));
        var top = matrix.Transform(RotatePoint(new Point(
            Placement.CenterX,
            Placement.CenterY - Placement.Height / 2d), Placement));
        var direction = top - center;
        if (direction.Length > 0) direction.Normalize();
        var rotate = top + direction * 24;
        // The rotate handle is tested first, then the scale corner, so where they overlap,
        // rotation wins. Both radii are in screen pixels.
        if ((screen - rotate).Length <= 12) return PlacementDragMode.Rotate;
        if ((screen - corner).Length <= 14) return PlacementDragMode.Scale;
        // The pointer is turned back by the placement angle, so the body can be tested against an
        // axis-aligned rectangle.
        var local = RotatePoint(ScreenToWorld(screen), Placement, -Placement.Angle);
        var bounds = new Rect(
            Placement.CenterX - Placement.Width / 2d,
            Placement.CenterY - Placement.Height / 2d,
            Placement.Width,
            Placement.Height);
        return bounds.Contains(local) ? PlacementDragMode.Move : PlacementDragMode.None;
    }

    private Matrix CreateWorldToScreenMatrix()
    {
        var centerX = ActualWidth / 2;
        var centerY = ActualHeight / 2;
        // Tilted view maps world (x, y) to screen ((x - y) * zoom/2, (x + y) * zoom/2), shifted so
        // the map center lands at the element's middle. Example, untilted: zoom 2, center (100,
        // 50), size 400x300 put world (100, 50) at screen (200, 150).
        if (_tilted)
        {
            var scale = _zoom / 2;
            return new Matrix(scale, scale, -scale, scale, centerX - (_mapCenter.X - _mapCenter.Y) * scale, centerY - (_mapCenter.X + _mapCenter.Y) * scale);
        }
        return new Matrix(_zoom, 0, 0, _zoom, centerX - _mapCenter.X * _zoom, centerY - _mapCenter.Y * _zoom);
    }

    private static Point RotatePoint(Point point, DrawingPlacement placement, double? overrideAngle = null)
    {
        // Standard 2D rotation around the placement center; with y pointing down, a positive angle
        // turns clockwise on screen.
        var radians = (overrideAngle ?? placement.Angle) * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = point.X - placement.CenterX;
        var dy = point.Y - placement.CenterY;
        return new Point(placement.CenterX + dx * cos - dy * sin, placement.CenterY + dx * sin + dy * cos);
    }

    private void Service_DocumentChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(InvalidateVisual);

    private static double NormalizeAngle(double angle)
    {
        // The C# remainder keeps the sign, so negative results are shifted up: -30 becomes 330,
        // 370 becomes 10.
        angle %= 360;
        return angle < 0 ? angle + 360 : angle;
    }

    private enum PlacementDragMode
    {
        None,
        Move,
        Scale,
        Rotate
    }
}
