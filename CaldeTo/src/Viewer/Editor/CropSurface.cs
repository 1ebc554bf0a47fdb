/*
 * Draws a crop overlay on a canvas and turns pointer input on it into drag events. Place stores
 * the crop rectangle and positions the dimming mask, the outline, four third lines and twelve
 * handle bars around it. HitTest maps a point to a handle using that stored rectangle. Pressing on
 * a handle captures the pointer and raises DragStarted; moves of that same pointer raise Dragged
 * with the offset from the press point, and release or capture loss raises DragEnded. The surface
 * never changes the crop itself, so a new rectangle arrives only through Place.
 */
using System;

using Windows.Foundation;
using Windows.UI;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CaldeTo.Views.Viewer.Editor;

/// <summary>
/// Передний слой кропа: затемнение вне рамки, белая рамка со светлыми углами и правила третей.
/// </summary>
internal sealed class CropSurface : Canvas
{
	/// <summary>Чувствительный зазор вокруг контура рамки, DIP.</summary>
	private const double HitSlop = 14;

	/// <summary>Длина уголка, DIP.</summary>
	private const double CornerLength = 20;

	/// <summary>Толщина ручек, DIP.</summary>
	private const double Thickness = 3;

	/// <summary>Длина ручки середины ребра, DIP; не больше трети длины ребра.</summary>
	private const double EdgeLength = 24;

	/// <summary>
	/// Filled through an EvenOdd group of _outer and _inner, so only the band between the two
	/// rectangles is dimmed.
	/// </summary>
	private readonly Path _mask;
	private readonly RectangleGeometry _outer;
	private readonly RectangleGeometry _inner;
	private readonly Rectangle _frame;
	private readonly Line[] _thirds;
	private readonly Rectangle[] _handles;
	/// <summary>
	/// Last rectangle given to Place. Hit testing and resizing both read it, so hits follow the
	/// last drawn frame rather than the live pointer.
	/// </summary>
	private Rect _crop;
	/// <summary>
	/// CropHandle.None means no drag is running; any other value is the handle grabbed at the
	/// press.
	/// </summary>
	private CropHandle _dragging;
	/// <summary>
	/// Press point in canvas coordinates. Dragged offsets are measured from it, so they add up over
	/// the whole drag instead of counting per move.
	/// </summary>
	private Point _dragStart;
	/// <summary>
	/// Only moves and releases from this pointer count as part of the drag.
	/// </summary>
	private uint _pointerId;

	/// <summary>Начат перенос рамки за указанную ручку.</summary>
	public event Action<CropHandle>? DragStarted;

	/// <summary>
	/// Рамка перенесена: ручка и смещение указателя от начала переноса, DIP.
	/// </summary>
	public event Action<CropHandle, double, double>? Dragged;

	/// <summary>Перенос кадра закончен.</summary>
	public event Action? DragEnded;

	public CropSurface()
	{
		_mask = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), IsHitTestVisible = false };
		_outer = new RectangleGeometry();
		_inner = new RectangleGeometry();
		_frame = new Rectangle
		{
			Stroke = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
			StrokeThickness = 1,
			IsHitTestVisible = false,
		};
		_thirds = new Line[4];
		// Indices 0–7 are the two bars of each corner and 8–11 are the edge midpoints, in the
		// order Place assigns them.
		_handles = new Rectangle[12];

		// Прозрачный фон: без него канва не получает событий указателя.
		Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

		// EvenOdd: затемняется всё вне внутреннего прямоугольника.
		_mask.Data = new GeometryGroup { FillRule = FillRule.EvenOdd, Children = { _outer, _inner } };
		// Added first so it lies under the lines, the outline and the handles.
		Children.Add(_mask);

		for (var i = 0; i < 4; i++)
		{
			// This starting alpha is replaced by UpdateThirds on the first Place.
			_thirds[i] = new Line
			{
				Stroke = new SolidColorBrush(Color.FromArgb(0x59, 0xFF, 0xFF, 0xFF)),
				StrokeThickness = 1,
				IsHitTestVisible = false,
			};
			Children.Add(_thirds[i]);
		}
		Children.Add(_frame);
		for (var i = 0; i < _handles.Length; i++)
		{
			_handles[i] = new Rectangle
			{
				Fill = new SolidColorBrush(Microsoft.UI.Colors.White),
				IsHitTestVisible = false,
				RadiusX = 1,
				RadiusY = 1,
			};
			Children.Add(_handles[i]);
		}

		PointerPressed += OnPressed;
		PointerMoved += OnMoved;
		PointerReleased += OnReleased;
		// Ends a drag when capture is taken away without a release.
		PointerCaptureLost += (_, _) => EndDrag();
		// During a drag the cursor is kept, because capture keeps sending moves after the pointer
		// leaves.
		PointerExited += (_, _) => { if (_dragging == CropHandle.None) ProtectedCursor = null; };
		// Placing the stored crop again regrows the outer mask rectangle to the new size.
		SizeChanged += (_, _) => Place(_crop);
	}

	/// <summary>Идёт перенос кадра.</summary>
	public bool IsDragging => _dragging != CropHandle.None;

	/// <summary>Рисует рамку: затемнение вне неё, контур, правила третей и ручки.</summary>
	public void Place(Rect crop)
	{
		_crop = crop;

		// Внешний прямоугольник с запасом, чтобы затемнение покрывало всё поле.
		_outer.Rect = new Rect(-4000, -4000, ActualWidth + 8000, ActualHeight + 8000);
		_inner.Rect = crop;
		SetLeft(_frame, crop.X); SetTop(_frame, crop.Y);
		_frame.Width = crop.Width; _frame.Height = crop.Height;

		// Линии третей.
		for (var i = 0; i < 2; i++)
		{
			// For i = 0 and 1 this gives 1/3 and 2/3 of each side; for example, X 30 with width 90
			// puts the vertical lines at 60 and 90.
			var x = crop.X + crop.Width * (i + 1) / 3;
			var y = crop.Y + crop.Height * (i + 1) / 3;
			Set(_thirds[i], x, crop.Y, x, crop.Bottom);
			Set(_thirds[i + 2], crop.X, y, crop.Right, y);
		}

		var x1 = crop.X; var y1 = crop.Y; var x2 = crop.Right; var y2 = crop.Bottom;
		const double off = Thickness; // снаружи, чтобы штрих не наступал на кадр внутрь
		// Arms are capped at half the side so the bars of opposite corners don't overlap; a 100×30
		// crop gives arm 20 and down 15.
		var arm = Math.Min(CornerLength, crop.Width / 2);
		var down = Math.Min(CornerLength, crop.Height / 2);
		// Each corner bar grows by off at its outer end, so the horizontal and vertical bars meet
		// in a filled square at the corner.
		PlaceBar(0, x1 - off, y1 - off, arm + off, off);
		PlaceBar(1, x1 - off, y1 - off, off, down + off);
		PlaceBar(2, x2 - arm, y1 - off, arm + off, off);
		PlaceBar(3, x2, y1 - off, off, down + off);
		PlaceBar(4, x1 - off, y2, arm + off, off);
		PlaceBar(5, x1 - off, y2 - down, off, down + off);
		PlaceBar(6, x2 - arm, y2, arm + off, off);
		PlaceBar(7, x2, y2 - down, off, down + off);
		// Capped at a third of the side. With the 100×30 crop, mid is 24 and tall is 10, and (x1 +
		// x2 − mid) / 2 centres the bar.
		var mid = Math.Min(EdgeLength, crop.Width / 3);
		var tall = Math.Min(EdgeLength, crop.Height / 3);
		PlaceBar(8, (x1 + x2 - mid) / 2, y1 - off, mid, off);
		PlaceBar(9, (x1 + x2 - mid) / 2, y2, mid, off);
		PlaceBar(10, x1 - off, (y1 + y2 - tall) / 2, off, tall);
		PlaceBar(11, x2, (y1 + y2 - tall) / 2, off, tall);

		UpdateThirds();
	}

	/// <summary>Положение ручки внутри канвы, DIP.</summary>
	private void PlaceBar(int i, double x, double y, double w, double h)
	{
		SetLeft(_handles[i], x); SetTop(_handles[i], y);
		// Keeps the sizes non-negative when the crop has a negative width or height.
		_handles[i].Width = Math.Max(0, w); _handles[i].Height = Math.Max(0, h);
	}

	/// <summary>Задаёт концы сегмента.</summary>
	private static void Set(Line line, double x1, double y1, double x2, double y2)
	{
		line.X1 = x1; line.Y1 = y1;
		line.X2 = x2; line.Y2 = y2;
	}

	/// <summary>Во время переноса правила третей ярче.</summary>
	private void UpdateThirds()
	{
		// Alpha 0x8C while dragging and 0x40 at rest.
		var alpha = (byte)(IsDragging ? 0x8C : 0x40);
		foreach (var line in _thirds)
			((SolidColorBrush)line.Stroke).Color = Color.FromArgb(alpha, 0xFF, 0xFF, 0xFF);
	}

	/// <summary>
	/// Какую ручку попали: сначала углы, потом края в пределах <see cref="HitSlop"/>,
	/// затем внутренность рамки.
	/// </summary>
	public CropHandle HitTest(Point p)
	{
		// The slop counts on both sides of each edge, giving a 28 DIP band. Corners are checked
		// before edges and left/top before right/bottom, so on a frame narrower than 28 DIP a
		// point near both sides resolves to the left or top one.
		var c = _crop;
		var l = Math.Abs(p.X - c.Left) <= HitSlop;
		var r = Math.Abs(p.X - c.Right) <= HitSlop;
		var t = Math.Abs(p.Y - c.Top) <= HitSlop;
		var b = Math.Abs(p.Y - c.Bottom) <= HitSlop;
		var x = p.X >= c.Left - HitSlop && p.X <= c.Right + HitSlop;
		var y = p.Y >= c.Top - HitSlop && p.Y <= c.Bottom + HitSlop;
		if (l && t) return CropHandle.TopLeft;
		if (r && t) return CropHandle.TopRight;
		if (l && b) return CropHandle.BottomLeft;
		if (r && b) return CropHandle.BottomRight;
		// x and y limit the edge checks to the frame's span plus slop, so a point on an edge's
		// extended line far from the frame misses.
		if (l && y) return CropHandle.Left;
		if (r && y) return CropHandle.Right;
		if (t && x) return CropHandle.Top;
		if (b && x) return CropHandle.Bottom;
		// Reached only after every band has failed, so Move covers the inside minus the 14 DIP
		// bands.
		if (c.Contains(p)) return CropHandle.Move;
		return CropHandle.None;
	}

	/// <summary>Системный курсор для ручки.</summary>
	private static InputSystemCursorShape CursorFor(CropHandle h) => h switch
	{
		CropHandle.TopLeft or CropHandle.BottomRight => InputSystemCursorShape.SizeNorthwestSoutheast,
		CropHandle.TopRight or CropHandle.BottomLeft => InputSystemCursorShape.SizeNortheastSouthwest,
		CropHandle.Left or CropHandle.Right => InputSystemCursorShape.SizeWestEast,
		CropHandle.Top or CropHandle.Bottom => InputSystemCursorShape.SizeNorthSouth,
		CropHandle.Move => InputSystemCursorShape.SizeAll,
		_ => InputSystemCursorShape.Arrow,
	};

	private void OnPressed(object sender, PointerRoutedEventArgs e)
	{
		var pt = e.GetCurrentPoint(this);
		// Ignores buttons other than the left one, and a second press while a drag is running.
		if (!pt.Properties.IsLeftButtonPressed || IsDragging) return;
		var h = HitTest(pt.Position);
		if (h == CropHandle.None) return;
		_dragging = h;
		_dragStart = pt.Position;
		_pointerId = e.Pointer.PointerId;
		// Capture keeps moves and the release coming after the pointer leaves the canvas.
		CapturePointer(e.Pointer);
		UpdateThirds();
		DragStarted?.Invoke(h);
		e.Handled = true;
	}

	private void OnMoved(object sender, PointerRoutedEventArgs e)
	{
		var p = e.GetCurrentPoint(this).Position;
		if (!IsDragging)
		{
			// With no drag running, hovering only sets the cursor for the handle under the
			// pointer.
			ProtectedCursor = InputSystemCursor.Create(CursorFor(HitTest(p)));
			return;
		}
		if (e.Pointer.PointerId != _pointerId) return;
		// For example, a press at (100, 50) and a current point at (110, 45) report (10, −5).
		Dragged?.Invoke(_dragging, p.X - _dragStart.X, p.Y - _dragStart.Y);
		e.Handled = true;
	}

	private void OnReleased(object sender, PointerRoutedEventArgs e)
	{
		if (!IsDragging || e.Pointer.PointerId != _pointerId) return;
		// Releasing capture can raise PointerCaptureLost, which calls EndDrag as well.
		ReleasePointerCapture(e.Pointer);
		EndDrag();
		e.Handled = true;
	}

	private void EndDrag()
	{
		// Makes repeated calls do nothing, so DragEnded fires once per drag.
		if (!IsDragging) return;
		_dragging = CropHandle.None;
		UpdateThirds();
		DragEnded?.Invoke();
	}
}
